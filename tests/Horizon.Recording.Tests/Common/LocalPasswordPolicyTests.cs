using Horizon.Recording.Common;
using Xunit;

namespace Horizon.Recording.Tests.Common
{
    public class LocalPasswordPolicyTests
    {
        [Theory]
        [InlineData("Abcdef1!", true)]
        [InlineData("Abcde1!", false)]      // 7 characters
        [InlineData("abcdefg1", false)]     // no uppercase
        [InlineData("ABCDEFG1", false)]     // no lowercase
        [InlineData("Abcdefgh", false)]     // no digit
        [InlineData("Abcdefg 1", false)]    // a character outside the allowed set
        [InlineData(null, false)]
        public void IsValid_AppliesTheLocalPasswordRule(string password, bool expected)
        {
            Assert.Equal(expected, LocalPasswordPolicy.IsValid(password));
        }
    }
}
