using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AgentCore.Data.Remote;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Main.Controllers
{
    public class AuthController : Controller
    {
        private readonly IEnvironmentSettings _environmentSettings;

        public AuthController(IEnvironmentSettings environmentSettings)
        {
            _environmentSettings = environmentSettings;
        }

        [HttpGet]
        public IActionResult Login() => View();

        [HttpPost]
        public async Task<IActionResult> Login(string password)
        {
            var passwordHash = !string.IsNullOrEmpty(password)
                ? Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)))
                : "";
            var expectedHash = _environmentSettings.Settings.Password;

            if (!string.IsNullOrEmpty(expectedHash) && passwordHash != expectedHash)
            {
                ViewBag.Message = "Wrong password";
                return View();
            }

            await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin") }, "Cookies")));
            return RedirectToAction("Index", "Home");
        }
    }
}
