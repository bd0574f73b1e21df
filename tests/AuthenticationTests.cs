/*
 * Tests Authentication's two signatures. An operation made by CreateOperation validates under the
 * same key, and ValidateOperation throws InvalidOperationException once the key, the Operation
 * text or the OrgId differs, or the timestamp is six minutes old. VerifyAgent accepts a HashAgent
 * signature made now with the same key, client and agent, and rejects one made 24 hours and a
 * minute ago. The age test re-signs through the private CreateOperationHash by reflection, so the
 * hash still matches and only the age can cause the refusal.
 */
using System;
using System.Reflection;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using Xunit;

namespace PowerChat.Tests
{
    public class AuthenticationTests
    {
        const string Key = "shared secret";
        static readonly Guid OrgId = Guid.NewGuid();

        [Fact]
        public void SignedOperationValidatesAndChangesAreRefused()
        {
            var operation = Authentication.CreateOperation(Key, OrgId, "Contoso", "topic-1");
            // ValidateOperation reports failure only by throwing, so this plain call is the
            // passing check.
            Authentication.ValidateOperation(Key, operation);

            Assert.Throws<InvalidOperationException>(() => Authentication.ValidateOperation("other key", operation));

            operation.Operation = "topic-2";
            Assert.Throws<InvalidOperationException>(() => Authentication.ValidateOperation(Key, operation));

            // Operation is put back before OrgId is changed, so each throw below comes from that
            // one field alone.
            operation.Operation = "topic-1";
            operation.OrgId = Guid.NewGuid();
            Assert.Throws<InvalidOperationException>(() => Authentication.ValidateOperation(Key, operation));
        }

        [Fact]
        public void OperationOlderThanFiveMinutesIsRefused()
        {
            var operation = Authentication.CreateOperation(Key, OrgId, "Contoso", "topic-1");
            operation.Timestamp = DateTime.UtcNow.AddMinutes(-6);
            // Signed again at the old time, so only its age is wrong.
            operation.Hash = (string)typeof(Authentication).GetMethod("CreateOperationHash", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { Key, operation });

            // The message is asserted too, so a throw for any other reason would fail the test.
            var error = Assert.Throws<InvalidOperationException>(() => Authentication.ValidateOperation(Key, operation));
            Assert.Equal("Invalid service usage.", error.Message);

            // Four minutes old, re-signed the same way, must pass; with the six-minute case above
            // this brackets the five-minute limit the test name states.
            operation.Timestamp = DateTime.UtcNow.AddMinutes(-4);
            operation.Hash = (string)typeof(Authentication).GetMethod("CreateOperationHash", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { Key, operation });
            Authentication.ValidateOperation(Key, operation);
        }

        [Fact]
        public void AgentSignatureVerifiesForTwentyFourHours()
        {
            Guid clientId = Guid.NewGuid(), agentId = Guid.NewGuid();
            // Uts is the UTC time as the decimal text of DateTime.ToBinary, the form HashAgent and
            // VerifyAgent take.
            string now = DateTime.UtcNow.ToBinary().ToString();
            // 24 hours and one minute back, just past the window that the first assertion shows is
            // open for a fresh time.
            string old = DateTime.UtcNow.AddHours(-24).AddMinutes(-1).ToBinary().ToString();

            Assert.True(Authentication.VerifyAgent(Key, Authentication.HashAgent(Key, clientId, agentId, now), clientId, agentId, now));
            Assert.False(Authentication.VerifyAgent(Key, Authentication.HashAgent(Key, clientId, agentId, old), clientId, agentId, old));
            // A signature made for agentId fails for any other agent id.
            Assert.False(Authentication.VerifyAgent(Key, Authentication.HashAgent(Key, clientId, agentId, now), clientId, Guid.NewGuid(), now));
            Assert.False(Authentication.VerifyAgent("other key", Authentication.HashAgent(Key, clientId, agentId, now), clientId, agentId, now));
        }
    }
}
