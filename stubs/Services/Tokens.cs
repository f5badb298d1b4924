// Tokens of the local replacement servers: JWTs (HS256) with the user's id in the "userId" claim,
// signed with a key kept in the data folder (.signing-key, made on first use), so tokens stay
// valid across restarts until they expire.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Services
{
    public class Tokens
    {
        private static readonly ConcurrentDictionary<string, Tokens> s_oByFolder = new ConcurrentDictionary<string, Tokens>();
        private readonly byte[] m_rgKey;

        private Tokens(byte[] rgKey)
        {
            m_rgKey = rgKey;
        }

        /// <summary>The tokens of the data folder sDataDir.</summary>
        public static Tokens For(string sDataDir)
        {
            return s_oByFolder.GetOrAdd(Path.GetFullPath(sDataDir), sFolder =>
            {
                string sKeyPath = Path.Combine(sFolder, ".signing-key");
                if (!File.Exists(sKeyPath))
                {
                    File.WriteAllText(sKeyPath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                }
                return new Tokens(Convert.FromBase64String(File.ReadAllText(sKeyPath).Trim()));
            });
        }

        /// <summary>A token for the user, good for sAudience (which service takes it) for 12 hours.</summary>
        public string Issue(string sUserId, string sEmail, string sAudience)
        {
            long nNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject oPayload = new JsonObject
            {
                ["iss"] = "bruno-local-services",
                ["sub"] = sEmail,
                ["aud"] = sAudience,
                ["userId"] = sUserId,
                ["iat"] = nNow,
                ["exp"] = nNow + 12 * 3600
            };
            string sSigned = _Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." +
                             _Encode(Encoding.UTF8.GetBytes(oPayload.ToJsonString()));
            return sSigned + "." + _Encode(_Sign(sSigned));
        }

        /// <summary>The user id of a token this folder signed for sAudience and not expired; else null.</summary>
        public string Validate(string sToken, string sAudience)
        {
            if (string.IsNullOrEmpty(sToken))
            {
                return null;
            }
            string[] rgParts = sToken.Split('.');
            if (rgParts.Length != 3)
            {
                return null;
            }
            try
            {
                byte[] rgSignature = _Decode(rgParts[2]);
                if (!CryptographicOperations.FixedTimeEquals(rgSignature, _Sign(rgParts[0] + "." + rgParts[1])))
                {
                    return null;
                }
                JsonObject oPayload = JsonNode.Parse(_Decode(rgParts[1])).AsObject();
                if ((string)oPayload["aud"] != sAudience ||
                    (long)oPayload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    return null;
                }
                return (string)oPayload["userId"];
            }
            catch (FormatException)
            {
                return null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private byte[] _Sign(string sData)
        {
            return HMACSHA256.HashData(m_rgKey, Encoding.ASCII.GetBytes(sData));
        }

        private static string _Encode(byte[] rgData)
        {
            return Convert.ToBase64String(rgData).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] _Decode(string sText)
        {
            string sBase64 = sText.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(sBase64.PadRight(sBase64.Length + (4 - sBase64.Length % 4) % 4, '='));
        }
    }
}
