using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable
namespace Ixdezo.Api.Selletor.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Ixdezo.Api.Selletor.Data.SelletorDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260420113315_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
