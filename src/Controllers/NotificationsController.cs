/*
 * Exposes a read-only endpoint listing contracts that expire soon, passing the day window straight
 * to NotificationService and wrapping its list with a count.
 */
using Ixdezo.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Ixdezo.Api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class NotificationsController : ControllerBase
    {
        private readonly NotificationService _notificationService;

        public NotificationsController(NotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        [HttpGet("expiring")]
        public async Task<IActionResult> GetExpiringContracts([FromQuery] int daysAhead = 7)
        {
            var result = await _notificationService.GetExpiringContractsAsync(daysAhead);
            return Ok(new { Count = result.Count, Contracts = result });
        }
    }
}
