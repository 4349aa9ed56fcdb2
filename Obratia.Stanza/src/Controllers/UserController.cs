/*
 * Handles browser sign-in and sign-out for three modes reported by the authenticator: none, form
 * login, and OpenID Connect. Form login checks credentials through the authenticator and issues a
 * cookie principal holding only the user name. It then redirects to a local ReturnUrl taken from
 * the Referer. OpenID Connect login starts with a challenge and completes at oidc-finish-login; a
 * failure there passes its message as an error query value through logout to the logged-out page.
 * LogInModel and LogOutModel carry data between the actions and their views.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Primitives;
using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Controllers
{

    /// <summary>
    /// Bound from the posted form. Authentication and InvalidCredentials are set by the controller
    /// to tell the view which mode applies and whether to show a credentials error.
    /// </summary>
    public class LogInModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }

        public AuthenticationType Authentication { get; set; }
        public bool InvalidCredentials { get; set; }
    }
    
    public class LogOutModel
    {
        /// <summary>
        /// Holds the decoded error message; it is an empty string when the query has no error.
        /// </summary>
        public string Error { get; set; }
    }
    
    [Route("user")]
    public class UserController : Controller
    {
        private readonly IUserAuthenticator _userAuthenticator;
        
        public UserController(IUserAuthenticator userAuthenticator)
        {
            _userAuthenticator = userAuthenticator;
        }

        [HttpGet("login")]
        [AllowAnonymous] // This is needed so the GLIM worker (HQ or Remote) will be able to access it
        public IActionResult LogIn()
        {
            // An already authenticated user is redirected, and so is every visitor in None mode,
            // whether or not an identity is present.
            if (HttpContext.User.Identity?.IsAuthenticated == true || _userAuthenticator.Authentication == AuthenticationType.None)
            {
                return Redirect("/"); // if no authentication is configured in stanza we don't need to do any logging ion stuff
            }
            
            if (_userAuthenticator.Authentication == AuthenticationType.OpenIdConnect)
            {
                // An explicit false triggers the OpenIdConnect challenge. A null Identity skips it
                // and redirects home.
                if (HttpContext.User.Identity?.IsAuthenticated == false)
                {
                    return Challenge("OpenIdConnect");
                }
                
                return Redirect("/"); // if already logged in redirect to home page
            }
            
            // Reached in form login mode. The view uses Authentication to decide what to render.
            return View(new LogInModel { Authentication = _userAuthenticator.Authentication }); 
        }

        [HttpPost("login")]
        [AllowAnonymous] // This is needed so the GLIM worker (HQ or Remote) will be able to access it
        public async Task<IActionResult> LogIn(LogInModel model)
        {
            // Posted credentials are ignored in OpenID Connect mode.
            if (_userAuthenticator.Authentication == AuthenticationType.OpenIdConnect)
            {
                return Redirect("/"); // if already logged in redirect to home page
            }
            
            // The result carries the configured mode as well as the outcome, so in None mode any
            // credentials lead to a redirect without a cookie being issued.
            var result = _userAuthenticator.Authenticate(model.UserName, model.Password);

            // if no authentication just redirect to root 
            if (result.AuthenticationType == AuthenticationType.None)
            {
                return Redirect("/");
            }
            
            if (!result.IsAuthenticated)
            {
                model.Authentication = result.AuthenticationType;
                // This is always true here, since the branch runs only when authentication failed.
                // The view is re-rendered with the posted model.
                model.InvalidCredentials = !result.IsAuthenticated;  
                return View(model);
            }
            
            return await SignIn(model.UserName);
        }

        [HttpGet("oidc-finish-login")]
        public IActionResult FinishLogin()
        {
            // Anyone arriving outside OpenID Connect mode, or without a signed-in identity, is
            // sent to logout.
            if (_userAuthenticator.Authentication != AuthenticationType.OpenIdConnect || HttpContext.User.Identity?.IsAuthenticated != true)
            {
                return Redirect("/user/logout");
            }

            try
            {
                // The principal from the external provider is checked again by the authenticator.
                // A false result falls through to plain logout, while an exception sends its
                // message URL-encoded.
                var result = _userAuthenticator.Authenticate(HttpContext.User);

                if (result.IsAuthenticated)
                {
                    return Redirect("/");
                }
            }
            catch (Exception e)
            {
                return Redirect("/user/logout?error="+ System.Web.HttpUtility.UrlEncode(e.Message));
            }
            
            
            return Redirect("/user/logout"); // back to the  logout page
        }
        
        [HttpGet("logout")]
        public async Task LogOut()
        {
            if (_userAuthenticator.Authentication == AuthenticationType.OpenIdConnect)
            {
                // The local schemes are cleared first; the final OpenIdConnect sign-out carries
                // the redirect. The action returns no result, so the response is whatever the
                // sign-out handlers write.
                await HttpContext.SignOutAsync("JWT_OR_COOKIE");
                await HttpContext.SignOutAsync("Cookies");

                var redirectUrl = "/user/logged-out";
                
                if (HttpContext.Request.Query.TryGetValue("error", out StringValues error))
                {
                    // Forwards the error so the logged-out page can show why sign-in ended.
                    redirectUrl += "?error=" + System.Web.HttpUtility.UrlEncode(error.ToString());
                }
                await HttpContext.SignOutAsync("OpenIdConnect",
                    new AuthenticationProperties { RedirectUri = redirectUrl });
            }
            else
            {
                await HttpContext.SignOutAsync("JWT_OR_COOKIE");
                // Only the cookie sign-out carries the redirect to the logged-out page.
                await HttpContext.SignOutAsync("Cookies", new AuthenticationProperties { RedirectUri = "/user/logged-out" });
            }
        }
        
        [HttpGet("logged-out")]
        [AllowAnonymous] // This is needed so the GLIM worker (HQ or Remote) will be able to access it
        public IActionResult LoggedOut()
        {
            var error = string.Empty;

            if (HttpContext.Request.Query.TryGetValue("error", out StringValues errorValue))
            {
                // The query value is already decoded when it is put into the view model.
                error = errorValue.ToString();
            }
            
            return View(new LogOutModel { Error = error}); 
        }
        
        /// <summary>
        /// Builds a principal with a single Name claim on the cookie scheme. SignInAsync without a
        /// scheme name uses the configured default sign-in scheme.
        /// </summary>
        private async Task<RedirectResult> SignIn(string userName)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, userName),
            };

            var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

            var claimsPrincipal = new ClaimsPrincipal(new[] { claimsIdentity });

            await HttpContext.SignInAsync(claimsPrincipal);

            // Captures the ReturnUrl value up to the next ampersand, matching the name
            // case-sensitively. A Referer ending "/user/login?ReturnUrl=%2Fprojects" yields
            // "%2Fprojects", which decodes to "/projects".
            var returnUrlRegex = new Regex(@"[?&]ReturnUrl=([^&]+)");

            if (HttpContext.Request.Headers.Referer.ToString() is var referer && !String.IsNullOrEmpty(referer))
            {
                // Groups[1] exists even when the match fails and then has an empty Value, so a
                // Referer without ReturnUrl gives an empty string.
                var returnUrl = returnUrlRegex.Match(referer).Groups[1]?.Value;

                if (!String.IsNullOrEmpty(returnUrl))
                {
                    referer = System.Web.HttpUtility.UrlDecode(returnUrl);
                }
                else 
                {
                    referer = String.Empty;
                }
            }
            else
            {
                referer = String.Empty;
            }
            
            // IsLocalUrl rejects absolute and protocol-relative URLs, so only paths on this site
            // are followed; anything else goes to "/".
            return Redirect(String.IsNullOrEmpty(referer) || !Url.IsLocalUrl(referer) ? "/" : referer);
        }
    }
    

}
