/*
 * Exposes dashboard routes under api/Dashboards that return fixed literal strings for reads and
 * accept POST, PUT and DELETE without acting on them. No storage, logging or role check is
 * involved.
 */
using Microsoft.AspNetCore.Mvc;

namespace Zenrilin.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DashboardsController : ControllerBase
    {
        // GET: api/<DashboarController>
        [HttpGet]
        public IEnumerable<string> GetDashboards()
        {
            // The same two strings are returned on every call.
            return new string[] { "value1", "value2" };
        }

        // GET api/<DashboarController>/5
        [HttpGet("{id}", Name = "GetDashboards")]
        public string GetDashboard(int id)
        {
            return "value";
        }

        // POST api/<DashboarController>
        [HttpPost]
        public void PostDashboard([FromBody] string value)
        {
        }

        // PUT api/<DashboarController>/5
        [HttpPut("{id}")]
        public void PutDashboard(int id, [FromBody] string value)
        {
        }

        // DELETE api/<DashboarController>/5
        [HttpDelete("{id}")]
        public void DeleteDashboard(int id)
        {
        }
    }
}
