// Stand-in for the TG.Agent platform's plug-in SDK (namespace TG.Agent.Common.Dtos.Cms), which no registry serves.
namespace TG.Agent.Common.Dtos.Cms;

/// <summary>A file stored in the CMS media library.</summary>
public sealed record CmsMediaDto(string Id, string Url, string OriginalUrl, string FileName, string ContentType, long Length);
