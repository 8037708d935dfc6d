// The multipath wire, its delivery window and the parity repair that BOOST's Мультисвап rests on.
using System;
using System.Linq;
using Xunit;

namespace VelsaFen.Tests
{
    public class BoostTests
    {
        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly byte[] Session = Guid.NewGuid().ToByteArray();

        static byte[] Bytes(int length) { var random = new Random(length); var b = new byte[length]; random.NextBytes(b); return b; }

        [Fact]
        public void DataFramesFragmentWithinBudgetAndReassemble()
        {
            byte[] payload = Bytes(2500);
            var frames = MultipathWire.Encode(Key, 4, 1, Session, 7, 42, payload, true).ToArray();
            Assert.Equal(3, frames.Length);
            Assert.Equal(payload.Length + 3 * 58, frames.Sum(f => f.Length));
            var assembly = new MultipathAssembly(3);
            byte[] joined = null;
            foreach (var data in frames.Reverse())
            {
                MultipathFrame frame = MultipathWire.Decode(Key, data);
                Assert.Equal(4, frame.Kind); Assert.Equal(1, frame.Path); Assert.Equal(7UL, frame.Flow); Assert.Equal(42UL, frame.Sequence); Assert.Equal(3, frame.Count);
                Assert.True(MultipathWire.Equal(Session, frame.Session));
                Assert.True(frame.Payload.Length <= 1000);
                joined = assembly.Add(frame);
            }
            Assert.Equal(payload, joined);
        }

        [Fact]
        public void EmptyPayloadIsOneFrameOfBareOverhead()
        {
            var frames = MultipathWire.Encode(Key, 2, 0, Session, 0, 5, new byte[0], true).ToArray();
            Assert.Single(frames);
            Assert.Equal(58, frames[0].Length);
            MultipathFrame pong = MultipathWire.Decode(Key, frames[0]);
            Assert.Equal(1, pong.Count); Assert.Equal(0, pong.Index); Assert.Empty(pong.Payload);
        }

        [Fact]
        public void DecodeRefusesTamperedForeignAndMalformedFrames()
        {
            byte[] frame = MultipathWire.Encode(Key, 4, 0, Session, 3, 9, Bytes(300), true).Single();
            for (int offset = 0; offset < frame.Length; offset += 29)
            {
                var tampered = (byte[])frame.Clone(); tampered[offset] ^= 0x40;
                Assert.Null(MultipathWire.Decode(Key, tampered));
            }
            var otherKey = (byte[])Key.Clone(); otherKey[0] ^= 1;
            Assert.Null(MultipathWire.Decode(otherKey, frame));
            // The client's own upward frame reflected back is not a downward frame.
            Assert.Null(MultipathWire.Decode(Key, MultipathWire.Encode(Key, 8, 0, Session, 3, 9, Bytes(300)).Single()));
            Assert.NotNull(MultipathWire.Decode(Key, MultipathWire.Encode(Key, 8, 0, Session, 3, 9, Bytes(300)).Single(), false));
            Assert.Null(MultipathWire.Decode(Key, frame.Take(frame.Length - 1).ToArray()));
            Assert.Null(MultipathWire.Decode(Key, new byte[3]));
            Assert.Null(MultipathWire.Decode(Key, null));
            Assert.Null(MultipathWire.Decode(null, frame));
        }

        [Fact]
        public void WindowDeliversEachSequenceOnceAndTakesLateOnesInsideIt()
        {
            var window = new MultipathWindow();
            Assert.True(window.Accept(1));
            Assert.True(window.Accept(3));
            Assert.False(window.Contains(2));
            Assert.True(window.Accept(2));
            Assert.True(window.Contains(2));
            Assert.False(window.Accept(2));
            Assert.True(window.Accept(2000));
            Assert.True(window.Accept(100));
            Assert.True(window.Accept(5000));
            // 2000 and 100 fell out of the window: never delivered again, not even a second time.
            Assert.False(window.Contains(2000));
            Assert.False(window.Accept(100));
            Assert.False(window.Accept(2000));
            Assert.True(window.Accept(2953));
        }

        [Fact]
        public void AssemblyIgnoresForeignAndRepeatedFragments()
        {
            var assembly = new MultipathAssembly(2);
            Func<int, int, MultipathFrame> part = (count, index) => new MultipathFrame { Count = count, Index = index, Payload = new[] { (byte)index } };
            Assert.Null(assembly.Add(part(3, 1)));
            Assert.Null(assembly.Add(part(2, 2)));
            Assert.Null(assembly.Add(part(2, 0)));
            Assert.Null(assembly.Add(part(2, 0)));
            Assert.Equal(new byte[] { 0, 1 }, assembly.Add(part(2, 1)));
            Assert.Null(assembly.Add(part(2, 1)));
        }

        [Fact]
        public void SocksAddressLengthNeverThrows()
        {
            Assert.Equal(7, MultipathWire.AddressLength(new byte[] { 1, 8, 8, 8, 8, 0, 53, 9, 9 }));
            Assert.Equal(19, MultipathWire.AddressLength(new byte[19] { 4, 0x20, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 53 }));
            Assert.Equal(9, MultipathWire.AddressLength(new byte[] { 3, 5, 97, 46, 99, 111, 109, 0, 53 }));
            Assert.Equal(0, MultipathWire.AddressLength(new byte[] { 1, 8, 8 }));
            Assert.Equal(0, MultipathWire.AddressLength(new byte[] { 3 }));
            Assert.Equal(0, MultipathWire.AddressLength(new byte[] { 9, 1, 2, 3, 4, 5, 6 }));
            Assert.Equal(0, MultipathWire.AddressLength(new byte[0]));
        }

        [Fact]
        public void ParityRebuildsEitherMissingHalf()
        {
            byte[] odd = Bytes(300), even = Bytes(120);
            var sender = new PacketPairs();
            Assert.Null(sender.Add(7, odd, false, 0));
            RepairPacket parity = sender.Add(8, even, false, 0);
            Assert.True(parity.Parity); Assert.Equal(7UL, parity.Sequence); Assert.Equal(304, parity.Body.Length);
            var lostEven = new PacketPairs();
            Assert.Null(lostEven.Add(7, odd, false, 0));
            RepairPacket rebuilt = lostEven.Add(7, parity.Body, true, 0);
            Assert.Equal(8UL, rebuilt.Sequence); Assert.Equal(even, rebuilt.Body); Assert.False(rebuilt.Parity);
            var lostOdd = new PacketPairs();
            Assert.Null(lostOdd.Add(7, parity.Body, true, 0));
            rebuilt = lostOdd.Add(8, even, false, 0);
            Assert.Equal(7UL, rebuilt.Sequence); Assert.Equal(odd, rebuilt.Body);
            // A parity body whose lengths do not match its size is refused.
            var broken = (byte[])parity.Body.Clone(); MultipathWire.Put(broken, 0, 500, 2);
            Assert.Null(new PacketPairs().Add(7, broken, true, 0));
        }
    }
}
