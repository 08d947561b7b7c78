/*
 * Signs users in to the API by checking a username against a BCrypt password hash and issuing an
 * HMAC-SHA256 JWT that is valid for one day. When two-factor is on and the user has a phone, Login
 * does not issue the token at once. It stores a pending challenge under a random token in a static
 * in-memory dictionary, sends a six-digit SMS code and returns the token. Verify, skip and resend
 * look that entry up, and verify and skip remove it before calling CompleteLoginAsync, which
 * writes an audit record and builds the response. Setup creates the first superadmin only while
 * the user table is empty.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;
using BCrypt.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly IConfiguration _config;
    private readonly SmsService _sms;
    private readonly IWebHostEnvironment _env;

    /// <summary>
    /// Two-factor stays on unless the setting is exactly "false" in any letter case, so a missing
    /// key means on; Enforced is the reverse, on only for "true", so a missing key means off.
    /// </summary>
    private bool TwoFactorEnabled => !string.Equals(_config["TwoFactor:Enabled"], "false", StringComparison.OrdinalIgnoreCase);
    private bool TwoFactorEnforced => string.Equals(_config["TwoFactor:Enforced"], "true", StringComparison.OrdinalIgnoreCase);

    public AuthController(AppDbContext context, IConfiguration config, SmsService sms, IWebHostEnvironment env)
    {
        _context = context;
        _config = config;
        _sms = sms;
        _env = env;
    }

    [HttpPost("login")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<TokenDto>> Login(LoginDto login)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == login.Username);
        // An unknown username and a wrong password get the same reply; the audit row then has a
        // null ActorUserId only when no user matched.
        if (user == null || !BCrypt.Net.BCrypt.Verify(login.Password, user.PasswordHash))
        {
            _context.AuditLogs.Add(new AuditLog
            {
                ActorUserId = user?.Id,
                Action = "login_failed",
                Entity = "auth",
                EntityId = 0,
                DiffJson = JsonSerializer.Serialize(new { login.Username, reason = "invalid_credentials" }),
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                CreatedAt = DateTime.UtcNow
            });
            await _context.SaveChangesAsync();
            return Unauthorized("Неверный логин или пароль");
        }

        // This check runs after the password check, so only a caller who knew the password learns
        // that the account is disabled.
        if (!user.IsActive)
        {
            return Unauthorized("Учётная запись отключена. Обратитесь к администратору.");
        }

        // A user with no phone skips the SMS step even when TwoFactor:Enforced is true, because
        // only Enabled and the phone are checked here.
        if (TwoFactorEnabled && !string.IsNullOrWhiteSpace(user.Phone))
        {
            var challenge = await CreateTwoFactorChallengeAsync(user);
            return Ok(challenge);
        }

        var tokenDto = await CompleteLoginAsync(user, "login");
        return Ok(tokenDto);
    }

    [HttpPost("two-factor/verify")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult> TwoFactorVerify(TwoFactorVerifyDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.TwoFactorToken) || !PendingTwoFactors.TryGetValue(dto.TwoFactorToken, out var pending))
        {
            return BadRequest("Сессия подтверждения истекла. Войдите заново.");
        }

        // The stale entry is removed so that the same token cannot be tried again.
        if (pending.ExpiresAt < DateTime.UtcNow)
        {
            PendingTwoFactors.TryRemove(dto.TwoFactorToken, out _);
            return BadRequest("Срок действия кода истёк. Войдите заново.");
        }

        // The lock is checked before the code, so even a correct code is refused until LockedUntil
        // passes.
        if (pending.LockedUntil > DateTime.UtcNow)
        {
            return BadRequest("Превышено количество попыток. Попробуйте через несколько минут.");
        }

        if (string.IsNullOrWhiteSpace(dto.Code) || !BCrypt.Net.BCrypt.Verify(dto.Code, pending.CodeHash))
        {
            // Попытка считается от текущей записи, чтобы одновременные неверные коды не терялись
            while (PendingTwoFactors.TryGetValue(dto.TwoFactorToken, out var current))
            {
                // For example, after four misses a fifth wrong code gives attempts = 5 and a lock
                // of 15 minutes from now; once that lock ends, each further miss counts 6, 7 and
                // so on, and each one renews the lock.
                var attempts = current.FailedAttempts + 1;
                var lockedUntil = attempts >= 5 ? DateTime.UtcNow.AddMinutes(15) : current.LockedUntil;
                if (PendingTwoFactors.TryUpdate(dto.TwoFactorToken, current with { FailedAttempts = attempts, LockedUntil = lockedUntil }, current)) break;
            }
            return BadRequest("Неверный код подтверждения");
        }

        // The entry is removed before the user lookup, so a verified token can be used once at
        // most, even when the user row is gone.
        PendingTwoFactors.TryRemove(dto.TwoFactorToken, out _);
        var user = await _context.Users.FindAsync(pending.UserId);
        if (user == null)
        {
            return BadRequest("Пользователь не найден");
        }

        var result = await CompleteLoginAsync(user, "login_2fa");
        return Ok(result);
    }

    [HttpPost("two-factor/skip")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult> TwoFactorSkip(TwoFactorVerifyDto dto)
    {
        // Outside the Development environment the endpoint answers 404, as if it were not routed.
        if (!_env.IsDevelopment())
        {
            return NotFound();
        }

        if (TwoFactorEnforced)
        {
            return BadRequest("Двухфакторное подтверждение обязательно. Введите код из СМС.");
        }

        if (string.IsNullOrWhiteSpace(dto.TwoFactorToken) || !PendingTwoFactors.TryGetValue(dto.TwoFactorToken, out var pending))
        {
            return BadRequest("Сессия подтверждения истекла. Войдите заново.");
        }

        PendingTwoFactors.TryRemove(dto.TwoFactorToken, out _);
        var user = await _context.Users.FindAsync(pending.UserId);
        if (user == null)
        {
            return BadRequest("Пользователь не найден");
        }

        var result = await CompleteLoginAsync(user, "login_2fa_skipped");
        return Ok(result);
    }

    [HttpPost("two-factor/resend")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult> TwoFactorResend(TwoFactorVerifyDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.TwoFactorToken) || !PendingTwoFactors.TryGetValue(dto.TwoFactorToken, out var pending))
        {
            return BadRequest("Сессия подтверждения истекла. Войдите заново.");
        }

        // Only the lock is checked here, so a stored entry whose code has expired can still
        // receive a new code with a fresh five-minute window.
        if (pending.LockedUntil > DateTime.UtcNow)
        {
            return BadRequest("Превышено количество попыток. Попробуйте через несколько минут.");
        }

        var user = await _context.Users.FindAsync(pending.UserId);
        if (user == null || string.IsNullOrWhiteSpace(user.Phone))
        {
            return BadRequest("Не удалось отправить СМС");
        }

        // Replacing CodeHash stops the previous SMS code from verifying, while the token itself
        // stays the same.
        var code = GenerateCode();
        
        // Счётчик ошибок и блокировка сохраняются при ПОВТОРНОЙ отправке кода
        PendingTwoFactors[dto.TwoFactorToken] = pending with
        {
            CodeHash = BCrypt.Net.BCrypt.HashPassword(code),
            ExpiresAt = DateTime.UtcNow.AddMinutes(5)
        };

        await _sms.SendAsync(user.Phone, $"АИС «Орбита». Код для входа в систему - {code}");
        return Ok(new { sent = true });
    }

    [HttpPost("setup")]
    public async Task<ActionResult> Setup(LoginDto setup)
    {
        // Защита от повторного создания: если в базе есть любой юзер, отказываем
        var exists = await _context.Users.AnyAsync();
        if (exists)
        {
            return BadRequest("Система уже настроена");
        }

        // FullName reuses the username, and no department is assigned.
        var user = new User
        {
            Username = setup.Username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(setup.Password),
            Role = "superadmin",
            FullName = setup.Username,
            Position = "Администратор"
        };

        _context.Users.Add(user);
        await _context.SaveChangesAsync();

        return Ok("Администратор создан");
    }

    private async Task<TwoFactorRequiredDto> CreateTwoFactorChallengeAsync(User user)
    {
        var code = GenerateCode();
        // The "N" format gives 32 hex digits with no hyphens, and the client sends this back as
        // TwoFactorToken.
        var token = Guid.NewGuid().ToString("N");
        // Zero failures and DateTime.MinValue as LockedUntil mean not locked, because MinValue is
        // never later than UtcNow in the lock checks.
        PendingTwoFactors[token] = new PendingTwoFactor(
            user.Id,
            BCrypt.Net.BCrypt.HashPassword(code),
            DateTime.UtcNow.AddMinutes(5),
            0,
            DateTime.MinValue);

        // The phone is non-null here because Login calls this method only after checking it.
        await _sms.SendAsync(user.Phone!, $"АИС «Орбита». Код для входа в систему - {code}");

        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = user.Id,
            Action = "login_2fa_challenge",
            Entity = "auth",
            EntityId = user.Id,
            DiffJson = JsonSerializer.Serialize(new { user.Username, phone = MaskPhone(user.Phone!) }),
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();

        // AllowSkip tells the client whether the skip endpoint will accept this challenge; the
        // skip endpoint itself also requires the Development environment.
        return new TwoFactorRequiredDto(
            true,
            TwoFactorToken: token,
            MaskedPhone: MaskPhone(user.Phone!),
            AllowSkip: !TwoFactorEnforced);
    }

    /// <summary>
    /// The action string records which path finished the login, for example "login", "login_2fa" or
    /// "login_2fa_skipped", and the audit row is saved before the token is built.
    /// </summary>
    private async Task<TokenDto> CompleteLoginAsync(User user, string action)
    {
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = user.Id,
            Action = action,
            Entity = "auth",
            EntityId = user.Id,
            DiffJson = JsonSerializer.Serialize(new { user.Username, user.Role }),
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();

        var token = GenerateJwtToken(user);
        string? departmentName;
        // The department name is looked up only when the user has a department; if no Departments
        // row matches, it is returned as null.
        if (user.DepartmentId.HasValue)
        {
            departmentName = await _context.Departments.Where(d => d.Id == user.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync();
        }
        else
        {
            departmentName = null;
        }
        return new TokenDto(
            token,
            new UserDto(user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, departmentName)
            {
                Phone = user.Phone,
                SelletorRole = user.SelletorRole,
                IsActive = user.IsActive
            });
    }

    /// <summary>
    /// Being static, the dictionary is shared by every request in the process, and its contents are
    /// lost when the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingTwoFactor> PendingTwoFactors = new();

    private static string GenerateCode()
    {
        // The upper bound is exclusive, so codes run from 100000 to 999999 and always have six
        // digits.
        return RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    }

    private static string MaskPhone(string phone)
    {
        // For example, "+7 (912) 345-67-89" keeps the digits "79123456789" and masks to "+7 •••
        // ••• 6789"; the "+7" prefix is fixed whatever the input's country code is.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length < 4) return "***";
        return $"+7 ••• ••• {digits[^4..]}";
    }

    private string GenerateJwtToken(User user)
    {
        // A missing key throws, and the login request fails after its audit row has already been
        // saved.
        var keyStr = _config["Jwt:Key"] ?? throw new InvalidOperationException("Jwt:Key is not configured");
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(keyStr));
        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, user.Role)
        };
        // The department_id claim appears only for users who have a department.
        if (user.DepartmentId.HasValue)
        {
            claims.Add(new Claim("department_id", user.DepartmentId.Value.ToString()));
        }

        // Issuer and audience come straight from configuration, and the token expires 24 hours
        // after it is issued.
        var token = new JwtSecurityToken(
            issuer: _config["Jwt:Issuer"],
            audience: _config["Jwt:Audience"],
            claims: claims,
            expires: DateTime.UtcNow.AddDays(1),
            signingCredentials: credentials);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Being a record, it lets "with" build updated copies, and TryUpdate compares the stored value
    /// to the read one by value equality.
    /// </summary>
    private sealed record PendingTwoFactor(int UserId, string CodeHash, DateTime ExpiresAt, int FailedAttempts, DateTime LockedUntil);
}
