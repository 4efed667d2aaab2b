using System.Security.Cryptography;
using Horizon.Recording.Common;
using Xunit;

namespace Horizon.Recording.Tests.Common
{
    public class SeekableCryptoStreamTests
    {
        [Fact]
        public void TwoAppends_ReadBackAfterSeekingIntoTheMiddle_AndFileIsNotPlain()
        {
            byte[] key = RandomNumberGenerator.GetBytes(16);
            byte[] data = RandomNumberGenerator.GetBytes(70000);
            string path = Path.Combine(Path.GetTempPath(), "hr-crypto-" + Guid.NewGuid().ToString("N"));
            try
            {
                // As the upload controllers write: a new file, then an append at an unaligned length.
                using (var s = new SeekableCryptoStream(new FileStream(path, FileMode.Create, FileAccess.Write), key))
                {
                    // The first write ends at 1001 bytes, so the append begins at an odd offset.
                    s.Write(data, 0, 1001);
                }

                using (var s = new SeekableCryptoStream(new FileStream(path, FileMode.Append, FileAccess.Write), key))
                {
                    s.Write(data, 1001, data.Length - 1001);
                }

                byte[] onDisk = File.ReadAllBytes(path);
                // The encrypted file is exactly as long as the data, with no header or padding.
                Assert.Equal(data.Length, onDisk.Length);
                // The first 64 bytes differ from the data, so the content is not stored as
                // written.
                Assert.NotEqual(data.Take(64), onDisk.Take(64));

                using (var s = new SeekableCryptoStream(new FileStream(path, FileMode.Open, FileAccess.Read), key))
                {
                    Assert.Equal(data.Length, s.Length);
                    // Offset 999 is two bytes before the append at 1001, so a single read crosses
                    // both writes.
                    s.Seek(999, SeekOrigin.Begin);
                    var back = new byte[data.Length - 999];
                    s.ReadExactly(back);
                    Assert.Equal(data.Skip(999), back);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
