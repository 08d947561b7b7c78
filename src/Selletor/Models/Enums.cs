/*
 * Holds the enumerations for user roles, client legal capacity and the states of contracts and
 * acts. Each member's numeric value comes from its position, so reordering members changes those
 * values.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Роли пользователей в системе</summary>
public enum UserRole
{
    Admin,
    Accountant,
    MarketingHead,
    DeputyDirector,
    Director,
    SysAdmin
}

/// <summary>Дееспособность клиента</summary>
public enum LegalCapacityStatus
{
    Capable,
    Incapacitated,
    LimitedCapacity
}

/// <summary>Статус договора</summary>
public enum ContractStatus
{
    Draft,
    Active,
    Closed,
    Cancelled,
    Concluded
}

/// <summary>Статус акта</summary>
public enum ActStatus
{
    Draft,
    Issued,
    Closed
}
