// The user accounts of the local replacement servers: users.json in the data folder, a list of
// {id, email, password, apiKey, firstName, lastName, title, company, role, status, ...}.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Services
{
    public static class Accounts
    {
        public static JsonArray All(string sDataDir)
        {
            string sPath = Path.Combine(sDataDir, "users.json");
            return File.Exists(sPath) ? JsonNode.Parse(File.ReadAllText(sPath)).AsArray() : new JsonArray();
        }

        public static JsonObject ById(string sDataDir, string sId)
        {
            return _Find(sDataDir, oUser => (string)oUser["id"] == sId);
        }

        /// <summary>The user whose e-mail (any case) and password both match; else null.</summary>
        public static JsonObject ByPassword(string sDataDir, string sEmail, string sPassword)
        {
            return _Find(sDataDir, oUser => string.Equals((string)oUser["email"], sEmail, StringComparison.OrdinalIgnoreCase) &&
                                            !string.IsNullOrEmpty(sPassword) && (string)oUser["password"] == sPassword);
        }

        /// <summary>The user whose e-mail (any case) and API key both match; else null.</summary>
        public static JsonObject ByApiKey(string sDataDir, string sEmail, string sKey)
        {
            return _Find(sDataDir, oUser => string.Equals((string)oUser["email"], sEmail, StringComparison.OrdinalIgnoreCase) &&
                                            !string.IsNullOrEmpty(sKey) && (string)oUser["apiKey"] == sKey);
        }

        /// <summary>The user as others see it: everything but the password and API key.</summary>
        public static JsonObject Public(JsonObject oUser)
        {
            JsonObject oCopy = oUser.DeepClone().AsObject();
            oCopy.Remove("password");
            oCopy.Remove("apiKey");
            return oCopy;
        }

        private static JsonObject _Find(string sDataDir, Func<JsonObject, bool> fnMatch)
        {
            return All(sDataDir).OfType<JsonObject>().FirstOrDefault(fnMatch);
        }
    }
}
