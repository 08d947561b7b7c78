/*
 * Uploads, lists, downloads, deletes and ZIP-archives scanned documents attached to contracts or
 * route sheets. File bytes live on disk under a scans folder, and metadata lives in ScanDocuments
 * rows. Every endpoint reads role, user id and department from the caller's claims, and anyone but
 * a superadmin is confined to their own department. Upload takes the department from the
 * referenced contract or route sheet, writes the file under a random name, then saves the row
 * before adding an audit entry that needs the row's generated id. Delete removes the file, the row
 * and logs the action, and Archive packs matching files into an in-memory ZIP.
 */
using System.Security.Claims;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ScansController : ControllerBase
    {
        private readonly AppDbContext _context;
        /// <summary>
        /// 25 MB is 26,214,400 bytes. The request limit on Upload is 31 MB, so files between the
        /// two sizes reach the check below and get its readable message instead of a framework
        /// rejection.
        /// </summary>
        private const long MaxFileSize = 25 * 1024 * 1024; // 25 MB

        public ScansController(AppDbContext context)
        {
            _context = context;
            // ScansDir is a static field declared further down, but static initializers run before
            // any constructor, so it is already set here; the check repeats for every
            // request-scoped controller instance.
            if (!Directory.Exists(ScansDir)) Directory.CreateDirectory(ScansDir);
        }

        /// <summary>
        /// Missing or unparsable claims give an empty role (never superadmin), user id 0 and a null
        /// department, so such a caller fails every department check below.
        /// </summary>
        private (string role, int userId, int? deptId, string username) GetCurrentUserInfo()
        {
            var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
            var userIdString = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            int userId = int.TryParse(userIdString, out var uid) ? uid : 0;
            var deptIdString = User.FindFirst("department_id")?.Value;
            int? deptId = int.TryParse(deptIdString, out var did) ? did : null;
            var username = User.FindFirst(ClaimTypes.Name)?.Value ?? "";
            return (role, userId, deptId, username);
        }

        /// <summary>
        /// Comparison ignores case, so "SuperAdmin" also counts.
        /// </summary>
        private static bool IsSuperAdmin(string role) => string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Загрузка скана: superadmin — любой отдел, admin/head — только свой.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "superadmin,admin,head")]
        [RequestSizeLimit(31 * 1024 * 1024)]
        public async Task<IActionResult> Upload(IFormFile file, [FromForm] string? kind, [FromForm] int? contractId, [FromForm] int? routeSheetId)
        {
            var (role, userId, deptId, username) = GetCurrentUserInfo();

            if (file == null || file.Length == 0)
                return BadRequest("Файл не выбран");
            if (file.Length > MaxFileSize)
                return BadRequest("Файл слишком большой (максимум 25 МБ)");

            // The extension comes from the client's file name and is lowercased, so "Scan.PDF"
            // passes as ".pdf", while a name without an extension yields "" and is rejected.
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (!AllowedExtensions.Contains(ext))
                return BadRequest("Недопустимый тип файла. Разрешены: " + string.Join(", ", AllowedExtensions));

            // Anything other than "routesheet", including null or an unknown value, becomes
            // "contract", so only two subfolders and two kinds are ever stored.
            kind = string.Equals(kind, "routesheet", StringComparison.OrdinalIgnoreCase) ? "routesheet" : "contract";
            int? resolvedContractId = null;
            int departmentId;

            if (kind == "routesheet")
            {
                if (!routeSheetId.HasValue) return BadRequest("Не указан маршрутный лист");
                var rs = await _context.RouteSheets.FindAsync(routeSheetId.Value);
                if (rs == null) return NotFound("Маршрутный лист не найден");
                // Non-superadmins must have a department claim equal to the route sheet's
                // department; otherwise the request gets 403.
                if (!IsSuperAdmin(role) && (!deptId.HasValue || rs.DepartmentId != deptId.Value))
                    return Forbid();
                // A route-sheet scan also records the sheet's contract id, so filtering the list
                // by contract finds it too.
                resolvedContractId = rs.ContractId;
                departmentId = rs.DepartmentId;
            }
            else
            {
                if (!contractId.HasValue) return BadRequest("Не указан договор");
                var contract = await _context.Contracts.FindAsync(contractId.Value);
                if (contract == null) return NotFound("Договор не найден");
                if (!IsSuperAdmin(role) && (!deptId.HasValue || contract.DepartmentId != deptId.Value))
                    return Forbid();
                resolvedContractId = contract.Id;
                departmentId = contract.DepartmentId;
            }

            var dir = Path.Combine(ScansDir, kind);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // "N" formats the GUID as 32 hex digits without hyphens, so the stored name takes
            // nothing from the client's name except the validated extension.
            var storedName = $"{Guid.NewGuid():N}{ext}";
            var fullPath = Path.Combine(dir, storedName);
            await using (var fs = new FileStream(fullPath, FileMode.Create))
            {
                await file.CopyToAsync(fs);
            }

            // StoredPath is relative, for example "contract/<guid>.pdf", and is later combined
            // with ScansDir. The original name is cut to 255 characters.
            var doc = new ScanDocument
            {
                Kind = kind,
                ContractId = resolvedContractId,
                RouteSheetId = kind == "routesheet" ? routeSheetId : null,
                DepartmentId = departmentId,
                OriginalFileName = file.FileName.Length > 255 ? file.FileName[..255] : file.FileName,
                StoredPath = Path.Combine(kind, storedName),
                ContentType = file.ContentType,
                FileSize = file.Length,
                UploadedBy = username,
                CreatedAt = DateTime.UtcNow
            };
            _context.ScanDocuments.Add(doc);
            // This first save assigns doc.Id, which the audit entry below needs as its EntityId.
            await _context.SaveChangesAsync();
            // ActorUserId is stored as null when the id claim was missing or zero.
            _context.AuditLogs.Add(new AuditLog
            {
                Action = "upload_scan",
                Entity = "scan",
                EntityId = doc.Id,
                DiffJson = JsonSerializer.Serialize(new { kind, contractId = resolvedContractId, routeSheetId = doc.RouteSheetId, fileName = doc.OriginalFileName }),
                ActorUserId = userId > 0 ? userId : null,
                CreatedAt = DateTime.UtcNow
            });
            await _context.SaveChangesAsync();
            // Only the document is passed, so the department, contract and client labels come back
            // as empty strings and the route-sheet fields as null.
            return Ok(MapToDto(doc));
        }

        /// <summary>
        /// Resolved against the process working directory when the class is first used.
        /// </summary>
        private static readonly string ScansDir = Path.Combine(Directory.GetCurrentDirectory(), "scans");
        /// <summary>
        /// Entries are lowercase to match the lowercased extension in Upload.
        /// </summary>
        private static readonly string[] AllowedExtensions = new[] { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".heic", ".doc", ".docx" };

        /// <summary>Список сканов по договору, по маршрутному листу и/или по отделу (департаменту).</summary>
        [HttpGet]
        public async Task<IActionResult> List(
            [FromQuery] int? contractId,
            [FromQuery] int? routeSheetId,
            [FromQuery] int? departmentId,
            [FromQuery] string? kind,
            [FromQuery] DateTime? from,
            [FromQuery] DateTime? to,
            [FromQuery] string? q)
        {
            // Listing needs only authentication, but the department restriction below still
            // applies.
            var (role, _, deptId, _) = GetCurrentUserInfo();

            var query = _context.ScanDocuments
                .Include(s => s.Contract).ThenInclude(c => c.Client)
                .Include(s => s.Department)
                .Include(s => s.RouteSheet)
                .AsQueryable();

            // The caller's own department filter comes first; a departmentId parameter is ANDed on
            // top, so a non-superadmin asking for another department gets an empty list.
            if (!IsSuperAdmin(role))
            {
                if (!deptId.HasValue) return Forbid();
                query = query.Where(s => s.DepartmentId == deptId.Value);
            }

            if (contractId.HasValue)
                query = query.Where(s => s.ContractId == contractId.Value);
            if (routeSheetId.HasValue)
                query = query.Where(s => s.RouteSheetId == routeSheetId.Value);
            if (departmentId.HasValue)
                query = query.Where(s => s.DepartmentId == departmentId.Value);
            // Unlike Upload, kind is not normalised here and is compared as given.
            if (!string.IsNullOrWhiteSpace(kind))
                query = query.Where(s => s.Kind == kind);
            if (from.HasValue)
                query = query.Where(s => s.CreatedAt >= from.Value);
            // The upper bound takes the date part of "to" and adds one day, so a value at any time
            // of a day includes the whole day up to midnight of the next.
            if (to.HasValue)
                query = query.Where(s => s.CreatedAt <= to.Value.Date.AddDays(1));
            // q matches the original file name, the contract number, or the client's "Last First
            // Middle" name.
            if (!string.IsNullOrWhiteSpace(q))
                query = query.Where(s => s.OriginalFileName.Contains(q)
                    || (s.Contract != null && s.Contract.ContractNumber.Contains(q))
                    || (s.Contract != null && s.Contract.Client != null && (s.Contract.Client.LastName + " " + s.Contract.Client.FirstName + " " + s.Contract.Client.MiddleName).Contains(q)));

            // Newest first; the projection runs in the query, so the included entities only supply
            // the label fields.
            var list = await query
                .OrderByDescending(s => s.CreatedAt)
                .Select(s => new
                {
                    id = s.Id,
                    kind = s.Kind,
                    contractId = s.ContractId,
                    routeSheetId = s.RouteSheetId,
                    departmentId = s.DepartmentId,
                    departmentName = s.Department != null ? s.Department.Name : "",
                    contractNumber = s.Contract != null ? s.Contract.ContractNumber : "",
                    clientName = s.Contract != null && s.Contract.Client != null ? (s.Contract.Client.LastName + " " + s.Contract.Client.FirstName + " " + s.Contract.Client.MiddleName) : "",
                    routeSheetStatus = s.RouteSheet != null ? s.RouteSheet.Status : (string?)null,
                    routeSheetClosedAt = s.RouteSheet != null ? s.RouteSheet.ClosedAt : (DateTime?)null,
                    originalFileName = s.OriginalFileName,
                    contentType = s.ContentType,
                    fileSize = s.FileSize,
                    uploadedBy = s.UploadedBy,
                    createdAt = s.CreatedAt
                })
                .ToListAsync();

            return Ok(list);
        }

        /// <summary>
        /// Optional labels default to empty strings, while the route-sheet fields stay null, giving
        /// the same shape as the List projection.
        /// </summary>
        private static object MapToDto(ScanDocument s, string? departmentName = null, string? contractNumber = null, string? clientName = null, string? routeSheetStatus = null, DateTime? routeSheetClosedAt = null) => new
        {
            id = s.Id,
            kind = s.Kind,
            contractId = s.ContractId,
            routeSheetId = s.RouteSheetId,
            departmentId = s.DepartmentId,
            departmentName = departmentName ?? "",
            contractNumber = contractNumber ?? "",
            clientName = clientName ?? "",
            routeSheetStatus = routeSheetStatus,
            routeSheetClosedAt = routeSheetClosedAt,
            originalFileName = s.OriginalFileName,
            contentType = s.ContentType,
            fileSize = s.FileSize,
            uploadedBy = s.UploadedBy,
            createdAt = s.CreatedAt
        };

        /// <summary>Скачать скан. Проверка прав: суперадмин — любой, остальные — только своего отдела.</summary>
        [HttpGet("{id}/download")]
        public async Task<IActionResult> Download(int id)
        {
            // Any authenticated user may download, within the same department rule as upload and
            // delete.
            var (role, _, deptId, _) = GetCurrentUserInfo();
            var doc = await _context.ScanDocuments.FindAsync(id);
            if (doc == null) return NotFound();
            if (!IsSuperAdmin(role) && (!deptId.HasValue || doc.DepartmentId != deptId.Value))
                return Forbid();

            var fullPath = Path.Combine(ScansDir, doc.StoredPath);
            if (!System.IO.File.Exists(fullPath))
                return NotFound("Файл не найден на диске");

            // Falls back to a generic binary type when no content type was recorded.
            var contentType = string.IsNullOrWhiteSpace(doc.ContentType) ? "application/octet-stream" : doc.ContentType;
            // The whole file is read into memory before sending; uploads are capped at 25 MB.
            var bytes = await System.IO.File.ReadAllBytesAsync(fullPath);
            // Passing a download name makes the response an attachment with the original file
            // name.
            return File(bytes, contentType, doc.OriginalFileName);
        }

        /// <summary>Удалить скан. Суперадмин — любой, admin/head — только своего отдела.</summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "superadmin,admin,head")]
        public async Task<IActionResult> Delete(int id)
        {
            var (role, userId, deptId, _) = GetCurrentUserInfo();
            var doc = await _context.ScanDocuments.FindAsync(id);
            if (doc == null) return NotFound();
            if (!IsSuperAdmin(role) && (!deptId.HasValue || doc.DepartmentId != deptId.Value))
                return Forbid();

            var fullPath = Path.Combine(ScansDir, doc.StoredPath);
            if (System.IO.File.Exists(fullPath))
            {
                // Errors while deleting the file are swallowed, so the row is removed even if the
                // file stays on disk.
                try { System.IO.File.Delete(fullPath); } catch { /* ignore */ }
            }
            // Removal and the audit entry are committed in one save; EntityId uses the route id
            // because doc is being deleted.
            _context.ScanDocuments.Remove(doc);
            _context.AuditLogs.Add(new AuditLog
            {
                Action = "delete_scan",
                Entity = "scan",
                EntityId = id,
                DiffJson = JsonSerializer.Serialize(new { kind = doc.Kind, contractId = doc.ContractId, routeSheetId = doc.RouteSheetId, fileName = doc.OriginalFileName }),
                ActorUserId = userId > 0 ? userId : null,
                CreatedAt = DateTime.UtcNow
            });
            await _context.SaveChangesAsync();
            return Ok(new { message = "Скан удалён" });
        }

        /// <summary>
        /// Replaces characters unfit for a file name with '_', collapses runs of underscores and
        /// trims them from the ends. For example, "Договор__scan.pdf" (empty contract label)
        /// becomes "Договор_scan.pdf", and "a/b::c" becomes "a_b_c".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            // Distinct drops characters that appear both in the platform's invalid set and in the
            // extra list.
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '"', '*', ':', '<', '>', '?', '|', '/', '\\' }).Distinct().ToArray();
            foreach (var c in invalid)
                name = name.Replace(c, '_');
            while (name.Contains("__"))
                name = name.Replace("__", "_");
            return name.Trim('_');
        }

        /// <summary>Архив сканов: все сканы в одном ZIP. Только суперадмин и админ.</summary>
        [HttpGet("archive")]
        [Authorize(Roles = "superadmin,admin")]
        public async Task<IActionResult> Archive(
            [FromQuery] int? departmentId,
            [FromQuery] string? kind,
            [FromQuery] DateTime? from,
            [FromQuery] DateTime? to)
        {
            var (role, _, deptId, _) = GetCurrentUserInfo();
            var query = _context.ScanDocuments
                .Include(s => s.Contract).ThenInclude(c => c.Client)
                .AsQueryable();

            // Reached only by superadmin or admin; an admin is confined to their own department.
            if (!IsSuperAdmin(role))
            {
                if (!deptId.HasValue) return Forbid();
                query = query.Where(s => s.DepartmentId == deptId.Value);
            }
            if (departmentId.HasValue)
                query = query.Where(s => s.DepartmentId == departmentId.Value);
            if (!string.IsNullOrWhiteSpace(kind))
                query = query.Where(s => s.Kind == kind);
            if (from.HasValue)
                query = query.Where(s => s.CreatedAt >= from.Value);
            if (to.HasValue)
                query = query.Where(s => s.CreatedAt <= to.Value.Date.AddDays(1));

            // Sorting by kind, then id, groups entries by type in a stable order.
            var list = await query.OrderBy(s => s.Kind).ThenBy(s => s.Id).ToListAsync();

            // The stream is not disposed here because it is returned. leaveOpen is true, so
            // disposing the archive writes the ZIP directory while keeping ms open.
            var ms = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                var usedNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var doc in list)
                {
                    var fullPath = Path.Combine(ScansDir, doc.StoredPath);
                    // Rows whose file is missing on disk are skipped without a placeholder.
                    if (!System.IO.File.Exists(fullPath)) continue;
                    var typeLabel = doc.Kind == "routesheet" ? "Маршрутный_лист" : "Договор";
                    // Gives "number_lastname", or "number_" when the contract has no client.
                    var contractLabel = doc.Contract != null ? (doc.Contract.ContractNumber + "_" + doc.Contract.Client?.LastName) : "";
                    var baseName = SanitizeFileName($"{typeLabel}_{contractLabel}_{doc.OriginalFileName}");
                    var ext = Path.GetExtension(baseName);
                    var nameWithoutExt = Path.GetFileNameWithoutExtension(baseName);
                    // usedNames counts by base name, ignoring case: the first "X.pdf" keeps its
                    // name, the second becomes "X (2).pdf", the third "X (3).pdf".
                    if (usedNames.TryGetValue(baseName, out var n))
                    {
                        usedNames[baseName] = n + 1;
                        baseName = $"{nameWithoutExt} ({n + 1}){ext}";
                    }
                    else
                        usedNames[baseName] = 1;

                    var entry = zip.CreateEntry(baseName, System.IO.Compression.CompressionLevel.Optimal);
                    // await using in the loop body closes this entry at the end of each iteration;
                    // a ZipArchive in Create mode allows only one entry open at a time.
                    await using var entryStream = entry.Open();
                    await using var fileStream = System.IO.File.OpenRead(fullPath);
                    await fileStream.CopyToAsync(entryStream);
                }
            }
            // Rewinds the buffer after the archive has been finalised, so the response starts from
            // the first byte.
            ms.Position = 0;
            // The archive name carries the current UTC time down to the second.
            var zipName = $"Архив_сканов_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip";
            return File(ms, "application/zip", zipName);
        }
    }
}
