/*
 * Checks a posted password against the hash kept in the agent settings and, on a match, signs the
 * browser in under the cookie scheme as the single admin user. The stored value decides the
 * algorithm. Two dot-separated parts mean PBKDF2 with that salt, and anything else is compared as
 * Base64 MD5.
 */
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
            var expectedHash = _environmentSettings.Settings.Password;
            // For a stored "salt.hash" the same salt is reused, so the result matches only when
            // the password gives the identical "salt.hash" string. An empty password yields "",
            // which matches no stored hash.
            var passwordHash = string.IsNullOrEmpty(password) ? ""
                : expectedHash?.Split('.') is [var salt, _] ? HashPassword(password, salt)
                : Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)));

            // With no stored hash, any password signs in, even an empty one.
            if (!string.IsNullOrEmpty(expectedHash) && passwordHash != expectedHash)
            {
                ViewBag.Message = "Wrong password";
                return View();
            }

            await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin") }, "Cookies")));
            return RedirectToAction("Index", "Home");
        }

        // PBKDF2 as "salt.hash", with a new salt unless one is given; a hash with no salt is the old MD5.
        public static string HashPassword(string password, string salt = null)
        {
            var saltBytes = salt == null ? RandomNumberGenerator.GetBytes(16) : Convert.FromBase64String(salt);
            return Convert.ToBase64String(saltBytes) + "." +
                Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, 100000, HashAlgorithmName.SHA256, 32));
        }
    }
}
