/*
 * Parses a compact-form JWT into a read-only object. Only the middle segment is decoded, from
 * base64url into JSON, and the subject, issuer, user id and the issue and expiry timestamps are
 * read from it. IsValid then checks the expiry against the local clock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.PRIROVEX.Scripts.BrimetoConnect
{
    internal class IdToken
    {
        public IdToken(string jwtEncodedString)
        {
            if (String.IsNullOrEmpty(jwtEncodedString))
            {
                throw new ArgumentNullException("jwtEncodedString");
            }

            RawData = jwtEncodedString;

            // With a limit of three, any extra dots stay in the last part, so "a.b.c.d" still
            // splits into three; a string with fewer than two dots throws.
            string[] parts = jwtEncodedString.Split(".".ToCharArray(), 3 /*header,payload,signature*/);
            if (parts.Length != 3)
            {
                throw new ArgumentException("Not in JWS Compact serialized format.", "jwtEncodedString");
            }

            string encodedPayload = parts[1];
            byte[] jsonPayload = Base64UrlDecode(encodedPayload);
            string decodedPayload = Encoding.UTF8.GetString(jsonPayload, 0, jsonPayload.Length);
            JObject jwtPayload = JObject.Parse(decodedPayload);
            Payload = jwtPayload.ToObject<Dictionary<string, object>>();

            // The timestamps are read as nullable ints, so a claim that is absent gives null
            // instead of failing.
            Expiration = GetTimestamp(jwtPayload, IdTokenClaim.Expiration);
            Issuer = jwtPayload.Value<string>(IdTokenClaim.Issuer);
            IssuedAt = GetTimestamp(jwtPayload, IdTokenClaim.IssuedAt);
            Subject = jwtPayload.Value<string>(IdTokenClaim.Subject);
            Uuid = jwtPayload.Value<string>(IdTokenClaim.Uuid);

            // If exp is absent, ValidTo becomes DateTimeOffset.MinValue, and IsValid then always
            // returns false.
            ValidTo = JwtTimestampToDateTime(Expiration);
        }

        public bool IsValid()
        {
            // Both sides are in local time, so the time zone does not matter; the result is true
            // only while the expiry is strictly in the future.
            int res = DateTime.Compare(ValidTo.LocalDateTime, DateTime.Now);
            return res > 0;
        }

        public string RawData { get; private set; }

        public Dictionary<string, object> Payload { get; private set; }

        public string Issuer { get; private set; }

        public int? IssuedAt { get; private set; }

        public string Subject { get; private set; }

        public string Uuid { get; private set; }

        public int? Expiration { get; private set; }

        public DateTimeOffset ValidTo { get; private set; }

        private static DateTimeOffset JwtTimestampToDateTime(int? timestamp)
        {
            if (!timestamp.HasValue)
            {
                return DateTimeOffset.MinValue;
            }

            // The value counts seconds since the Unix epoch in UTC; for example, 86400 gives
            // 1970-01-02 00:00 UTC.
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dt.AddSeconds(timestamp.Value);
        }

        private static int? GetTimestamp(JObject jobject, string claim)
        {
            return jobject.Value<int?>(claim);
        }

        private static byte[] Base64UrlDecode(string input)
        {
            return Base64UrlEncoder.DecodeBytes(input);
        }
    }

    internal class IdTokenClaim
    {
        public const string Subject = "sub";

        public const string Expiration = "exp";

        public const string IssuedAt = "iat";

        public const string Issuer = "iss";

        /// <summary>
        /// Uuid is read from the "userId" claim.
        /// </summary>
        public const string Uuid = "userId";
    }
}
