using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CustomerLibrary.Tests;

public class DocumentUploadTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public DocumentUploadTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task FileUpload_without_a_file_is_refused()
    {
        var form = new MultipartFormDataContent { { new StringContent("Logo"), "DocumentHeading" } };

        var response = await _factory.CreateClient().PostAsync("/api/v1/FileUpload", form);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("\"Request should contain a file.\"", await response.Content.ReadAsStringAsync());
    }
}
