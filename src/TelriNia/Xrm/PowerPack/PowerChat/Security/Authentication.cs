/*
 * Signs and checks two kinds of request with HMAC-SHA256, comparing the results as Base64 strings.
 * Agent signatures cover a client id, an agent id and a timestamp string, and VerifyAgent accepts
 * them for 24 hours, returning false on failure. Operation tokens cover an org id, an org name, an
 * operation and a UTC time; ValidateOperation accepts them for 5 minutes and throws on failure.
 * Each check rebuilds the same message bytes as the signing side, so both sides must use the same
 * field layout and key.
 */
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerChat.Security
{
    public class Authentication
    {


        /// <summary>
        /// The key's UTF-8 bytes are the HMAC key. The 32-byte hash is returned as a 44-character
        /// Base64 string.
        /// </summary>
        public static string HashAgent(string key, Guid clientId, Guid agentId, string timestamp)
        {
            var msg = GetBytesForAgent(clientId, agentId, timestamp);
            var keyBytes = Encoding.UTF8.GetBytes(key);
            using (var hmac = new HMACSHA256(keyBytes))
            {
                var result = hmac.ComputeHash(msg);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// A blank key or signature returns false without hashing. The timestamp must be the
        /// numeric output of DateTime.ToBinary; a non-numeric timestamp returns false even when the
        /// signature matches.
        /// </summary>
        public static bool VerifyAgent(string key, string sig, Guid clientId, Guid agentId, string timestamp)
        {
            if (String.IsNullOrWhiteSpace(key) || String.IsNullOrWhiteSpace(sig))
            {
                return false;
            }
            if (sig.Equals(HashAgent(key, clientId, agentId, timestamp)))
            {
                //check the timestamp
                if (long.TryParse(timestamp, out long longTimestamp))
                {
                    var sigDate = DateTime.FromBinary(longTimestamp);
                    // The parsed kind is replaced with UTC so it can be compared with UtcNow.
                    sigDate = DateTime.SpecifyKind(sigDate, DateTimeKind.Utc);
                    // A signature stamped at 10:00 UTC is accepted until just before 10:00 UTC on
                    // the next day.
                    var expirationDate = sigDate.AddHours(24);

                    return DateTime.UtcNow < expirationDate;
                }
            }
            return false;
        }

        /// <summary>
        /// The layout is the timestamp's UTF-8 bytes, then 16 bytes of client id, then 16 bytes of
        /// agent id. An 18-character timestamp gives 18 + 16 + 16 = 50 bytes.
        /// </summary>
        private static byte[] GetBytesForAgent(Guid clientId, Guid agentId, string timestamp)
        {
            var clientIdBytes = clientId.ToByteArray();
            var agentIdBytes = agentId.ToByteArray();
            var timestampBytes = Encoding.UTF8.GetBytes(timestamp);
            byte[] bytesToSend = new byte[clientIdBytes.Length + agentIdBytes.Length + timestampBytes.Length];

            System.Buffer.BlockCopy(timestampBytes, 0, bytesToSend, 0, timestampBytes.Length);
            System.Buffer.BlockCopy(clientIdBytes, 0, bytesToSend, timestampBytes.Length, clientIdBytes.Length);
            System.Buffer.BlockCopy(agentIdBytes, 0, bytesToSend, timestampBytes.Length + clientIdBytes.Length, agentIdBytes.Length);

            return bytesToSend;
        }

        /// <summary>
        /// Stamps the token with the current UTC time before hashing, because the timestamp is part
        /// of the signed message.
        /// </summary>
        public static OperationId CreateOperation(string key, Guid orgId, string orgName, string operation)
        {
            var result = new OperationId
            {
                OrgId = orgId,
                OrgName = orgName,
                Operation = operation,
                Timestamp = DateTime.UtcNow,
            };
            result.Hash = CreateOperationHash(key, result);
            return result;
        }

        /// <summary>
        /// Checks run in order: missing inputs, then hash mismatch, then age. Each failure throws
        /// InvalidOperationException with a generic message, and success simply returns.
        /// </summary>
        public static void ValidateOperation(string key, OperationId operationId)
        {
            if(String.IsNullOrWhiteSpace(key) || operationId == null || String.IsNullOrWhiteSpace(operationId.Hash) || String.IsNullOrWhiteSpace(operationId.OrgName))
            {
                throw new InvalidOperationException("Service currently unavailable.");
            }
            if(!operationId.Hash.Equals(CreateOperationHash(key, operationId)))
            {
                throw new InvalidOperationException("Invalid service usage.");
            }
            // A token created at 12:00:00 UTC passes until 12:05:00 and is rejected after that.
            if(DateTime.UtcNow > operationId.Timestamp.AddMinutes(5))
            {
                throw new InvalidOperationException("Invalid service usage.");
            }
        }

        private static string CreateOperationHash(string secret, OperationId operationId)
        {
            var msg = GetBytesForOperation(operationId);
            var keyBytes = Encoding.UTF8.GetBytes(secret);
            using (var hmac = new HMACSHA256(keyBytes))
            {
                var result = hmac.ComputeHash(msg);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// The layout is 8 timestamp bytes, then the lowercased UTF-8 bytes of OrgName followed by
        /// Operation, then 16 bytes of org id. Lowercasing makes case differences in those names
        /// produce the same hash.
        /// </summary>
        private static byte[] GetBytesForOperation(OperationId operationId)
        {
            var orgIdBytes = operationId.OrgId.ToByteArray();
            var operationBytes = Encoding.UTF8.GetBytes((operationId.OrgName + operationId.Operation).ToLower());
            // ToBinary encodes both the ticks and the Kind, so a Timestamp that comes back with a
            // different Kind or precision produces a different hash.
            var timestampBytes = BitConverter.GetBytes(operationId.Timestamp.ToBinary());
            byte[] bytesToSend = new byte[orgIdBytes.Length + operationBytes.Length + timestampBytes.Length];

            Buffer.BlockCopy(timestampBytes, 0, bytesToSend, 0, timestampBytes.Length);
            Buffer.BlockCopy(operationBytes, 0, bytesToSend, timestampBytes.Length, operationBytes.Length);
            Buffer.BlockCopy(orgIdBytes, 0, bytesToSend, timestampBytes.Length + operationBytes.Length, orgIdBytes.Length);

            return bytesToSend;
        }
    }
}
