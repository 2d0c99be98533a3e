// Stand-in for the server's sign-in, which is not rebuilt here: every request is signed in as the
// user that the setting "SignIn:User" names.
using System.Security.Claims;

public static class SignInStandIn
{
    public static IApplicationBuilder UseSignInStandIn(this IApplicationBuilder app, string user)
    {
        return app.Use((context, next) =>
        {
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "SignInStandIn"));
            return next();
        });
    }
}
