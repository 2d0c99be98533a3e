/*
 * Posts multipart forms to the FileUpload endpoint on the shared module host and checks what ends
 * up on disk under wwwroot in the current directory. One test expects refusals and no folder left
 * behind. The other expects every file part saved under the company folder and the heading.
 */
using System.Net;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class DocumentUploadTests(ModuleFixture module)
{
    [Fact]
    public async Task FileUpload_without_a_file_or_with_a_page_is_refused()
    {
        var form = new MultipartFormDataContent { { new StringContent("Logo"), "DocumentHeading" } };
        // An .html file under the Pages heading must also be refused, and no Pages folder may be
        // created for it.
        var page = new MultipartFormDataContent { { new StringContent("Pages"), "DocumentHeading" }, { new ByteArrayContent("<script></script>"u8.ToArray()), "file", "offer.html" } };

        var response = await module.CreateClient().PostAsync("/api/v1/FileUpload", form);
        var pageResponse = await module.CreateClient().PostAsync("/api/v1/FileUpload", page);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error body is a JSON string, so the expected text carries its own quotes.
        Assert.Equal("\"Request should contain a file.\"", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, pageResponse.StatusCode);
        Assert.False(Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DEMO", "Demo Company", "Pages")));
    }

    [Fact]
    public async Task FileUpload_saves_every_file_under_the_company_and_heading()
    {
        var folder = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DEMO", "Demo Company", "Contracts");
        var form = new MultipartFormDataContent
        {
            { new StringContent("Contracts"), "DocumentHeading" },
            { new ByteArrayContent("first"u8.ToArray()), "file1", "lease.txt" },
            { new ByteArrayContent("second"u8.ToArray()), "file2", "deed.txt" }
        };
        try
        {
            var response = await module.CreateClient().PostAsync("/api/v1/FileUpload", form);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // With two file parts, the returned imageUrl names the second one, deed.txt.
            Assert.Contains("\"imageUrl\":\"/DEMO/Demo Company/Contracts/deed.txt\"", await response.Content.ReadAsStringAsync());
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "lease.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "deed.txt")));
        }
        finally
        {
            // Removes the whole wwwroot tree, even when an assertion fails, so saved files do not
            // reach later tests.
            Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"), true);
        }
    }
}
