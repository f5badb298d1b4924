// The sign-in stand-in (no identity service here): the OAuth2 password grant at POST
// /oauth2/token turns a user's e-mail and password (users.json) into an identity token (a JWT
// with the userId claim); a wrong password is refused with 401.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class SignInApi
    {
        public const string IdentityAudience = "identity";

        public static void Map(WebApplication oApp, string sDataDir)
        {
            Tokens oTokens = Tokens.For(sDataDir);
            oApp.MapPost("/oauth2/token", async (HttpRequest oRequest) =>
            {
                if (!oRequest.HasFormContentType)
                {
                    return Results.BadRequest(new { error = "invalid_request" });
                }
                IFormCollection oForm = await oRequest.ReadFormAsync();
                if (oForm["grant_type"] != "password")
                {
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
                }
                var oUser = Accounts.ByPassword(sDataDir, oForm["username"], oForm["password"]);
                if (oUser == null)
                {
                    return Results.Json(new { error = "invalid_grant", error_description = "Wrong user name or password" }, statusCode: 401);
                }
                string sToken = oTokens.Issue((string)oUser["id"], (string)oUser["email"], IdentityAudience);
                return Results.Json(new { access_token = sToken, id_token = sToken, token_type = "Bearer", expires_in = 12 * 3600 });
            });
        }
    }
}
