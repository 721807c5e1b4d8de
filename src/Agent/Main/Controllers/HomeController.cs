/*
 * Serves the main page only to signed-in users, while the error page is open to everyone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Main.Controllers
{
    public class HomeController : Controller
    {
        [Authorize]
        public IActionResult Index() => View();

        public IActionResult Error() => View();
    }
}
