/*
 * Turns a GlimPath into something a media consumer can open. S3 and S3-compatible paths become
 * pre-signed download URLs. Google Cloud and Azure paths are downloaded into a local temp file,
 * and any other path's Path string is returned unchanged. GetMediaPath is the entry point: it
 * dispatches on the runtime type and sends cloud downloads through GetTempFileFromExternalStorage,
 * while the Create*Client helpers build a new SDK client on each call from the credentials carried
 * on the path. Object keys are the path with its first character removed, and the only shared
 * state is a static HttpClient used for plain HTTP downloads.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Obratia.Glimpse.Core;
using Google.Cloud.Storage.V1;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Google.Apis.Auth.OAuth2;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;

namespace Obratia.Stanza.LongRunningOperations;

public static class ExternalStorageProvider
{
    /// <summary>
    /// Percent-encodes every reserved character but restores forward slashes so that path segments
    /// survive, e.g. "my dir/a b.mp4" becomes "my%20dir/a%20b.mp4".
    /// </summary>
    public static string EscapeUrlPath(string url)
    {
        return Uri.EscapeDataString(url).Replace("%2F", "/");
    }

	/// <remarks>
	/// The bool returned indicates whether the string represents a local file or a remote URL.
	/// </remarks>
	public static async Task<(string, bool)> GetMediaPath(GlimPath mediaPath)
	{
		// Type patterns never match null, so the null case is reached only for a null argument;
		// the flag is true only for the two branches that return a downloaded temp file.
		switch (mediaPath)
		{
			case S3Path s3Path:
				return (GetPresignedUrl(s3Path), false);

			case GenericS3Path gs3Path:
				return (GetPresignedUrl(gs3Path), false);

			case GoogleCloudPath googleCloudPath:
				{
					var tempFilePath = await GetTempFileFromExternalStorage(googleCloudPath);
					return (tempFilePath, true);
				}

			case AzurePath azurePath:
				{
					var tempFilePath = await GetTempFileFromExternalStorage(azurePath);
					return (tempFilePath, true);
				}
				
			case null:
				throw new Exception("Cannot create path or pre-signed url");

			default:
				// Any other GlimPath subtype is returned as its raw Path and flagged as not local.
				return (mediaPath.Path, false);
		}
	}

    public static string GetPresignedUrl(S3Path s3Path)
    {
        // A null or empty access key falls back to the SDK's default credentials for the region;
        // the client is disposed once the URL is built, because signing is done locally.
        using var client = CreateAwsS3Client(s3Path.AccessKey, s3Path.SecretAccessKey, s3Path.Region);

        // The key drops the path's first character, e.g. "/media/a.mp4" becomes "media/a.mp4"; the
        // URL stays valid for 23 hours from the local clock.
        var request = new GetPreSignedUrlRequest
        {
            Key = s3Path.Path[1..],
            BucketName = s3Path.Bucket,
            Expires = DateTime.Now.AddHours(23)
        };

        var url = client.GetPreSignedURL(request);
        return url;
    }

    /// <summary>
    /// Shared across all calls of the HTTP download helper rather than created per request.
    /// </summary>
    static HttpClient _client = new();

    public static string GetPresignedUrl(GenericS3Path gs3Path)
    {
        using var client = CreateGenericS3Client(gs3Path.AccessKey, gs3Path.SecretAccessKey, gs3Path.ServerUrl);

        var request = new GetPreSignedUrlRequest
        {
            Key = gs3Path.Path[1..],
            BucketName = gs3Path.Bucket,
            Expires = DateTime.Now.AddHours(23),
            Protocol = gs3Path.ServerUrl.StartsWith("https") ? Protocol.HTTPS : Protocol.HTTP,
        };

        var url = client.GetPreSignedURL(request);
        return url;
    }

	/// <summary>
	/// Only Google Cloud and Azure paths are accepted; any other type throws
	/// InvalidOperationException.
	/// </summary>
	private static async Task<string> GetTempFileFromExternalStorage(GlimPath path)
	{
		return path switch
		{
			GoogleCloudPath googleCloudPath => await GetGoogleTempFilePath(googleCloudPath),
			AzurePath azurePath => await GetAzureTempFilePath(azurePath),
			_ => throw new InvalidOperationException()
		};
	}
	
	private static async Task<string> GetGoogleTempFilePath(GoogleCloudPath googleCloudPath)
	{
		// Path.GetTempFileName creates an empty file and returns its full path, so Combine yields
		// that same path, which the download then overwrites.
		string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
		
		// The credential file named by the path is loaded again on every call, and the client is
		// disposed when the method returns.
		using var client = CreateGoogleStorageClient(googleCloudPath.ConnectionString);
		
		using var memStream = new MemoryStream();
		// The whole object is buffered in memory before being written to disk in one call.
		await client.DownloadObjectAsync(googleCloudPath.Bucket, googleCloudPath.Path[1..], memStream);
		await File.WriteAllBytesAsync(tempFileName, memStream.ToArray());
		
		return tempFileName;
	}

	private static StorageClient CreateGoogleStorageClient(string connectionString)
	{
		// The value is read as a path to a credential file.
		var credential = GoogleCredential.FromFile(connectionString);
		return StorageClient.Create(credential);
	}
	
	private static async Task<string> GetAzureTempFilePath(AzurePath azurePath)
	{
		string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
		
		// The blob name is the path without its first character, matching how the S3 and Google
		// keys are formed.
		var blobClient = CreateBlobClient(azurePath.ConnectionString, azurePath.Container, azurePath.Path[1..]);
		using BlobDownloadInfo blobDownloadInfo = await blobClient.DownloadAsync();

		using var memStream = new MemoryStream();
		await blobDownloadInfo.Content.CopyToAsync(memStream);
		await File.WriteAllBytesAsync(tempFileName, memStream.ToArray());
		
		return tempFileName;
	}

	private static BlobClient CreateBlobClient(string connectionString, string container, string blobName)
	{
		return new BlobClient(connectionString, container, blobName);
	}

	private static async Task<string> GetAwsS3TempFilePath(S3Path s3Path)
    {
        string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());

        var awsS3Client = CreateAwsS3Client(s3Path.AccessKey, s3Path.SecretAccessKey, s3Path.Region);

        using var getObjectResponse = await awsS3Client.GetObjectAsync(s3Path.Bucket, s3Path.Path[1..]);
        using var memStream = new MemoryStream();
        await getObjectResponse.ResponseStream.CopyToAsync(memStream);
        await File.WriteAllBytesAsync(tempFileName, memStream.ToArray());
            
        return tempFileName;
    }

	private static AmazonS3Client CreateAwsS3Client(string accessKey, string secretAccessKey, string region)
	{
		// The region is resolved by its system name, such as "eu-west-1".
		return string.IsNullOrEmpty(accessKey) ?
			new AmazonS3Client(Amazon.RegionEndpoint.GetBySystemName(region))
			: new AmazonS3Client(accessKey, secretAccessKey, Amazon.RegionEndpoint.GetBySystemName(region));
	}

	private static async Task<string> GetGenericS3TempFilePath(GenericS3Path genericS3Path)
    {
        string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());

        var genericS3Client = CreateGenericS3Client(genericS3Path.AccessKey, genericS3Path.SecretAccessKey, genericS3Path.ServerUrl);

        using var getObjectResponse = await genericS3Client.GetObjectAsync(genericS3Path.Bucket, genericS3Path.Path[1..]);
        using var memStream = new MemoryStream();
        await getObjectResponse.ResponseStream.CopyToAsync(memStream);
        await File.WriteAllBytesAsync(tempFileName, memStream.ToArray());
            
        return tempFileName;
    }

	private static AmazonS3Client CreateGenericS3Client(string accessKey, string secretAccessKey, string serviceUrl)
	{
		// Path-style addressing puts the bucket in the URL path instead of the host name, and the
		// service URL supplies the server address.
		var s3Config = new AmazonS3Config
		{
			ServiceURL = serviceUrl,
			UseHttp = true,
			ForcePathStyle = true
		};

		return new AmazonS3Client(accessKey, secretAccessKey, s3Config);
	}
		
	private static async Task<string> GetHttpTempFilePath(HttpPath httpPath)
	{
		string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());

		using var request = new HttpRequestMessage(HttpMethod.Get, httpPath.Path);

		using var response = await _client.SendAsync(request);
		// Any non-success status throws HttpRequestException before the body is read.
		response.EnsureSuccessStatusCode();

		await using var responseContent = await response.Content.ReadAsStreamAsync();

		using var memStream = new MemoryStream();
		await responseContent.CopyToAsync(memStream);
		await File.WriteAllBytesAsync(tempFileName, memStream.ToArray());
			
		return tempFileName;
	}
}
