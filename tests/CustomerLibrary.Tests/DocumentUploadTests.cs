using System.Net;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class DocumentUploadTests(ModuleFixture module)
{
    [Fact]
    public async Task FileUpload_without_a_file_is_refused()
    {
        var form = new MultipartFormDataContent { { new StringContent("Logo"), "DocumentHeading" } };

        var response = await module.CreateClient().PostAsync("/api/v1/FileUpload", form);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("\"Request should contain a file.\"", await response.Content.ReadAsStringAsync());
    }
}
