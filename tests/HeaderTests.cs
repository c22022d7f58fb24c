/*
 * Checks that request and answer headers survive being written and read back through
 * HeaderExternalizer and the raksha runtime. Filled-in fields come back equal, and null members
 * come back as empty values. Keys the reader does not know are stepped over. Parallel test runs
 * are switched off for the whole assembly, because NetworkTests pumps RunFrame, which steps every
 * routine in the engine's single static list.
 */
using com.torvinex.network;
using com.torvinex.network.proto;
using raksha;
using Xunit;

// the stand-in engine's coroutines are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    public class HeaderTests {
        HeaderExternalizer externalizer = new NetworkConfiguration().headerExternalizer;

        /// <summary>
        /// Writes the item to bytes and parses a new T from them, so each assert compares two
        /// separate objects.
        /// </summary>
        T RoundTrip<T>(T item) where T : ProtoItem, new() {
            return externalizer.Parse<T>(externalizer.GetBytes(item));
        }

        [Fact]
        public void HeadersReadBackEqual() {
            var request = new ClientServerMessageHeader {
                version = "1.2", service = "shop", tokenid = "t-1", authentication = "secret", ignoreMaintenance = true,
                supportsCompression = true, platform = (Platform)3, shard = -7, clide = "c"
            };
            // With strict set to true, Assert.Equivalent compares every public member in both
            // directions. (Platform)3 shows that a value Platform does not name still survives the
            // round trip.
            Assert.Equivalent(request, RoundTrip(request), true);

            var answer = new ServerClientMessageHeader {
                version = "2", tokenid = "t-1", status = GatewayStatus.GW_REDIRECT, timestamp = 1234567890123L,
                messages = new[] { new SystemMessageTO { text = "down at 5", expiry = 99 }, new SystemMessageTO() },
                newversion = new VersionInfoTO { latestVersion = "3", appleUpgradeUrl = "a", androidUpgradeUrl = "b", forcedUpgrade = true },
                compressed = true, redirectHost = "other", redirectPort = 443
            };
            Assert.Equivalent(answer, RoundTrip(answer), true);
        }

        [Fact]
        public void DefaultsReadBackAsInitializers() {
            Assert.Equivalent(new ClientServerMessageHeader(), RoundTrip(new ClientServerMessageHeader()), true);
            // Null members are written here. The asserts below expect them back as an empty array
            // and an empty string, not null. Unset status and redirectHost read back as GW_OK and
            // "".
            var read = RoundTrip(new ServerClientMessageHeader { messages = null, newversion = new VersionInfoTO { appleUpgradeUrl = null } });
            Assert.Empty(read.messages);
            Assert.Equal("", read.newversion.appleUpgradeUrl);
            Assert.Equal(GatewayStatus.GW_OK, read.status);
            Assert.Equal("", read.redirectHost);
        }

        /// <summary>
        /// A header from a newer writer. Keys 12, 13 and 14 carry a string, a long and a nested
        /// item, mixed in with keys 3 and 9, which the asserts read back as tokenid and
        /// redirectPort. ReadKey stays empty because this item is only written.
        /// </summary>
        class NewerHeader : ProtoItem {
            protected override void ReadKey(int _key, ProtoInput _input) {
            }

            public override void Write(ProtoOutput _output) {
                _output.Write(12u, "added later");
                _output.Write(3u, "t-2");
                _output.Write(13u, 5L);
                _output.Write(14u, new VersionInfoTO(), true);
                _output.Write(9u, 8080);
            }
        }

        [Fact]
        public void UnknownKeysAreSkipped() {
            // To reach key 9, which is written last, the reader must step over keys 12, 13 and 14
            // by their wire types.
            var read = externalizer.Parse<ServerClientMessageHeader>(externalizer.GetBytes(new NewerHeader()));
            Assert.Equal("t-2", read.tokenid);
            Assert.Equal(8080, read.redirectPort);
        }
    }
}
