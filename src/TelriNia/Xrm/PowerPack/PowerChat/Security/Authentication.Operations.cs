/*
 * Signs and checks two kinds of message with HMAC-SHA256 keyed by the UTF-8 bytes of a shared key.
 * Agent tokens cover a client id, an agent id and a timestamp string. Operations cover an org id,
 * org name, operation text and UTC time. Each hash method packs its fields with a ByteValue
 * overload and returns the digest as Base64. Each check recomputes that digest and then enforces
 * an age limit: 24 hours for agents, five minutes for operations.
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
		/// A 32-byte SHA-256 digest gives 44 Base64 characters.
		/// </summary>
		public static string HashAgent(string key, Guid clientId, Guid agentId, string timestamp)
		{
			byte[] message = ByteValue(clientId, agentId, timestamp);
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
			{
				return Convert.ToBase64String(hmac.ComputeHash(message));
			}
		}

		public static bool VerifyAgent(string key, string sig, Guid clientId, Guid agentId, string timestamp)
		{
			if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(sig))
			{
				return false;
			}

			// The signature is checked first; the timestamp must then parse as a DateTime.ToBinary
			// value, and an unparsable one returns false even when the signature matches.
			if (sig.Equals(HashAgent(key, clientId, agentId, timestamp)))
			{
				long timeStampValue;
				if (long.TryParse(timestamp, out timeStampValue))
				{
					// Treated as UTC whatever kind the value encodes; the token is accepted until
					// 24 hours after that time.
					var ts = DateTime.SpecifyKind(DateTime.FromBinary(timeStampValue), DateTimeKind.Utc);
					return DateTime.UtcNow < ts.AddHours(24);
				}
			}

			return false;
		}

		static byte[] ByteValue(Guid clientId, Guid agentId, string timestamp)
		{
			byte[] clientBuffer = clientId.ToByteArray();
			byte[] agentBuffer = agentId.ToByteArray();
			byte[] tsBuffer = Encoding.UTF8.GetBytes(timestamp);
			byte[] buffer = new byte[clientBuffer.Length + agentBuffer.Length + tsBuffer.Length];
			// Layout is timestamp bytes, then the 16-byte client id, then the 16-byte agent id; a
			// 3-character ASCII timestamp gives a 35-byte message.
			Buffer.BlockCopy(tsBuffer, 0, buffer, 0, tsBuffer.Length);
			Buffer.BlockCopy(clientBuffer, 0, buffer, tsBuffer.Length, clientBuffer.Length);
			Buffer.BlockCopy(agentBuffer, 0, buffer, tsBuffer.Length + clientBuffer.Length, agentBuffer.Length);
			return buffer;
		}

		/// <summary>
		/// Hash is computed last, after every other field, including the UTC timestamp, has been
		/// set.
		/// </summary>
		public static OperationId CreateOperation(string key, Guid orgId, string orgName, string operation)
		{
			var operationId = new OperationId
			{
				OrgId = orgId,
				OrgName = orgName,
				Operation = operation,
				Timestamp = DateTime.UtcNow
			};

			operationId.Hash = HashOperation(key, operationId);
			return operationId;
		}

		public static void ValidateOperation(string key, OperationId operationId)
		{
			// A missing key, object, hash or org name throws before any hashing.
			if (string.IsNullOrWhiteSpace(key) || operationId == null || string.IsNullOrWhiteSpace(operationId.Hash) || string.IsNullOrWhiteSpace(operationId.OrgName))
			{
				throw new InvalidOperationException("Operation is invalid");
			}

			var hash = HashOperation(key, operationId);
			// Any change to org id, name, operation or timestamp changes the recomputed digest.
			if (!operationId.Hash.Equals(hash))
			{
				throw new InvalidOperationException("Operation could not be authenticated");
			}
			// The five minutes run from the sender's clock to this machine's clock.
			if (DateTime.UtcNow > operationId.Timestamp.AddMinutes(5))
			{
				throw new InvalidOperationException("This operation has expired");
			}
		}

		static string HashOperation(string key, OperationId operationId)
		{
			byte[] message = ByteValue(operationId);
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
			{
				return Convert.ToBase64String(hmac.ComputeHash(message));
			}
		}

		static byte[] ByteValue(OperationId operationId)
		{
			byte[] orgIdBuffer = operationId.OrgId.ToByteArray();
			// Concatenated and lower-cased, so "Org" + "Abc" and "org" + "abc" both hash as
			// "orgabc".
			byte[] textBuffer = Encoding.UTF8.GetBytes((operationId.OrgName + operationId.Operation).ToLower());
			// The ToBinary value includes the DateTime kind, so equal ticks of a different kind
			// hash differently.
			byte[] tsBuffer = BitConverter.GetBytes(operationId.Timestamp.ToBinary());
			byte[] buffer = new byte[orgIdBuffer.Length + textBuffer.Length + tsBuffer.Length];
			// Layout is 8 timestamp bytes, the text bytes, then the 16-byte org id.
			Buffer.BlockCopy(tsBuffer, 0, buffer, 0, tsBuffer.Length);
			Buffer.BlockCopy(textBuffer, 0, buffer, tsBuffer.Length, textBuffer.Length);
			Buffer.BlockCopy(orgIdBuffer, 0, buffer, tsBuffer.Length + textBuffer.Length, orgIdBuffer.Length);
			return buffer;
		}
	}
}
