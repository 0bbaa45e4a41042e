using System;
using System.Threading.Tasks;
using Xunit;

public class OfficeTests {
    // Office.Site is read once from OFFICE_SITE; the stand-in runs there during the README's test command.
    [Fact]
    public async Task ExpiredTokenGivesTheRejoinMessage() {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Office.Call<object>(new { action = "leave", token = "forgotten" }));
        Assert.Equal("방 연결이 만료됐어요. 다시 입장해 주세요.", error.Message);
    }
}
