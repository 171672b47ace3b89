/*
 * Checks that Api.NormalizeCode hyphenates only six letters or digits after removing whitespace
 * and raising case, and that Api.Upload throws the site's refusal text as its message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace BridaNix
{
    public class ApiTests
    {
        [Theory]
        [InlineData("7k2px9", "7K2-PX9")]
        [InlineData(" 7K2 PX9 ", "7K2-PX9")]
        [InlineData("7K2PX", "7K2PX")]
        [InlineData("7K2PX!", "7K2PX!")]
        public void NormalizeCodeDropsSpacesRaisesCaseAndHyphensSixCharacters(string typed, string code)
        {
            Assert.Equal(code, Api.NormalizeCode(typed));
        }

        [Fact]
        public async Task UploadForAnUnknownCodeThrowsTheSitesReason()
        {
            // An empty file list still sends the code field, so the site can refuse it.
            var error = await Assert.ThrowsAsync<Exception>(() => Api.Upload("ZZZ-000", new List<CollectedFile>()));
            Assert.StartsWith("Код не найден.", error.Message);
        }
    }
}
