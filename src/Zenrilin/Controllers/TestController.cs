/*
 * POST api/Test/Test, open to the User role, binds a Features body and a Role, ignores both, and
 * returns 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
	[Route("api/[controller]"), ApiController]
	public class TestController : ControllerBase
	{
		[Authorize(Roles = Roles.User), HttpPost("[action]")]
		public ActionResult Test([FromBody] Features features, Role role)
		{
			return Ok();
		}
	}
}
