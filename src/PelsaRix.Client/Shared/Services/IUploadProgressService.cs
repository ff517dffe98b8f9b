/*
 * Uploads a file over a caller-supplied HttpClient with UploadProgress reports. One method builds
 * the form through a callback that takes two strings, and the other sends a form the caller has
 * already built.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Client.Shared.Services
{
    public interface IUploadProgressService
    {
        Task<HttpResponseMessage> UploadFileWithProgressAsync(HttpClient client, string url, string filePath, Action<string, string> addFormContent, IProgress<UploadProgress> progress, CancellationToken cancellationToken = default(CancellationToken));
        Task<HttpResponseMessage> UploadWithFormAsync(HttpClient client, string url, MultipartFormDataContent form, string filePath, IProgress<UploadProgress> progress, CancellationToken cancellationToken = default(CancellationToken));
    }
}
