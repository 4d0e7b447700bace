using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LanriZo;
using LanriZo.IO;
using LanriZo.Sound;
using Xunit;

namespace LanriZo.Tests
{
    // The sound tests share the stand-in device's environment variables, so they do not run in parallel.
    [Collection("device")]
    public class DeviceTests
    {
        [Fact]
        public void FileStreamSharesWritesThroughTheFile()
        {
            string file = Path.GetTempFileName();
            byte[] data = NetTests.Data(100);
            using (CysabexFileStream writer = new CysabexFileStream(file, FileAccess.ReadWrite, 100))
            using (CysabexFileStream reader = new CysabexFileStream(file, FileAccess.Read))
            {
                Assert.Equal(100u, writer.Length);
                Assert.Equal(1, writer.Write(data, 0, 60));
                Assert.Equal(60u, writer.Position);
                Assert.Equal(1, writer.Write(data, 60, 40, 60));
                byte[] back = new byte[100];
                Assert.Equal(1, reader.Read(ref back, 0, 100));
                Assert.Equal(data, back);
                Assert.Equal(0, reader.Read(ref back, 0, 10));
                byte[] part = new byte[10];
                Assert.Equal(1, reader.Read(ref part, 0, 10, 95));
                Assert.Equal(data.Skip(95).Concat(new byte[5]), part);
                Assert.Equal(-1, writer.Write(data, 0, 1, 101));
            }
            Assert.Equal(data, File.ReadAllBytes(file));

            // Write-only access; reads and writes from an array offset move on by the count.
            using (CysabexFileStream writer = new CysabexFileStream(file, FileAccess.Write))
            {
                Assert.Equal(1, writer.Write(data, 90, 10));
                Assert.Equal(1, writer.Write(data, 50, 10));
                Assert.Equal(20u, writer.Position);
            }
            byte[] expected = data.Skip(90).Take(10).Concat(data.Skip(50).Take(10)).Concat(data.Skip(20)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(file));
            using (CysabexFileStream reader = new CysabexFileStream(file, FileAccess.Read))
            {
                byte[] back = new byte[30];
                Assert.Equal(1, reader.Read(ref back, 10, 20));
                Assert.Equal(20u, reader.Position);
                reader.Position = 95;
                Assert.Equal(1, reader.Read(ref back, 5, 10));
                Assert.Equal(100u, reader.Position);
                Assert.Equal(new byte[5].Concat(expected.Skip(95)).Concat(expected.Take(20)), back);
            }
            CysabexTools.ClearMemory();
        }

        [Fact]
        public void SoundInputPlaysBytesInOrder()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LANRIZO_WAVE_OUT", output);
            byte[] sound = NetTests.Data(1024 * 4);
            CysabexSoundInput player = new CysabexSoundInput(CysabexSecond.P44100, CysabexBits.Bits16, CysabexChannels.Channels2, 1024, 3);
            // One call, since the device plays silence whenever less than a block is queued.
            player.Play(sound);
            NetTests.Wait(() => IndexOf(File.ReadAllBytes(output), sound) >= 0);
            player.Stop();
            Assert.True(IndexOf(File.ReadAllBytes(output), sound) >= 0);
        }

        [Fact]
        public void SoundInputPlaysSilenceWhenShortAndReportsAMissingDevice()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LANRIZO_WAVE_OUT", output);
            CysabexSoundInput player = new CysabexSoundInput(CysabexSecond.P8000, CysabexBits.Bits8, CysabexChannels.Channels1, 256, 3);
            NetTests.Wait(() => new FileInfo(output).Length >= 256);
            player.Stop();
            byte[] played = File.ReadAllBytes(output);
            Assert.NotEmpty(played);
            Assert.All(played, b => Assert.Equal(128, b));

            Environment.SetEnvironmentVariable("LANRIZO_WAVE_OUT", "");
            Assert.ThrowsAny<Exception>(() => new CysabexSoundInput(CysabexSecond.P8000, CysabexBits.Bits8, CysabexChannels.Channels1, 256, 3));
        }

        [Fact]
        public void SoundOutputRecordsDeviceInput()
        {
            string input = Path.GetTempFileName();
            byte[] sound = NetTests.Data(2048);
            File.WriteAllBytes(input, sound);
            Environment.SetEnvironmentVariable("LANRIZO_WAVE_IN", input);
            CysabexSoundOutput recorder = new CysabexSoundOutput(CysabexSecond.P44100, CysabexBits.Bits16, CysabexChannels.Channels2, 512, 3);
            List<byte> got = new List<byte>();
            recorder.OnSoundRecord += (s, b) => { lock (got) got.AddRange(b); };
            recorder.Start();
            NetTests.Wait(() => { lock (got) return got.Count >= 2048; });
            recorder.Stop();
            Assert.Equal(sound, got.Take(2048));
        }

        [Fact]
        public void SoundPlayPlaysAWaveFile()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LANRIZO_WAVE_OUT", output);
            byte[] samples = NetTests.Data(64);
            // A path longer than the first buffer for its short form.
            string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N") + ".wav");
            using (BinaryWriter w = new BinaryWriter(File.Create(wav)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(samples.Length); w.Write(samples);
            }
            CysabexSoundPlay play = new CysabexSoundPlay();
            play.playMusic(wav);
            play.stopMusic(wav);
            Assert.Equal(samples, File.ReadAllBytes(output));
            Assert.Throws<FileNotFoundException>(() => play.playMusic(wav + ".missing"));
        }

        private static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
