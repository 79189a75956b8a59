// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): image
// uploads, chunked file uploads, download links and the unauthenticated media/download GETs.
using System.Security.Cryptography;

namespace DaldaRaServer;

record UploadInitReq(string? FileName, long FileSize);
record LinkReq(string? MsgId, int TalkMode);

/// <summary>A chunked upload in progress: parts by 1-based index, consumed by message/send.</summary>
sealed class Upload
{
    public int Owner, SplitNum;
    public string Name = "";
    public long Size;
    public Dictionary<int, byte[]> Parts = [];
}

public sealed partial class Store
{
    const int ShardSize = 5 * 1024 * 1024;
    const int MaxImage = 20 * 1024 * 1024;
    static readonly TimeSpan LinkLifetime = TimeSpan.FromMinutes(10);

    readonly Dictionary<string, StoredFile> Media = [];
    readonly Dictionary<string, Upload> Uploads = [];
    readonly Dictionary<string, (StoredFile File, DateTimeOffset Expires)> Links = [];

    /// <summary>Assembles a complete upload into a file and forgets the upload.</summary>
    StoredFile TakeUpload(int uid, string id)
    {
        if (!Uploads.TryGetValue(id, out var up) || up.Owner != uid) throw Bad("上传不存在或已被使用");
        if (up.Parts.Count != up.SplitNum) throw Bad("文件尚未上传完成");
        var data = up.Parts.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray();
        Uploads.Remove(id);
        return new StoredFile(up.Name, "application/octet-stream", data);
    }

    static async Task<(IFormCollection? Form, byte[]? File)> ReadForm(HttpContext ctx)
    {
        try
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["file"] is not { } f) return (form, null);
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return (form, ms.ToArray());
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or IOException) { return (null, null); }
    }

    internal void MapFiles(Api api)
    {
        api.App.MapPost("/api/v1/upload/media-file", async ctx =>
        {
            var (form, data) = await ReadForm(ctx);
            await api.Run(ctx, false, _ =>
            {
                var f = form?.Files["file"];
                if (f == null || data == null || data.Length == 0) throw Bad("缺少图片文件");
                if (!f.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) throw Bad("只能上传图片");
                if (data.Length > MaxImage) throw new ApiError(413, "图片不能超过 20 MB");
                var ext = Path.GetExtension(f.FileName).ToLowerInvariant();
                var name = NewId() + (ext.Length is > 1 and <= 5 ? ext : ".img");
                Media[name] = new StoredFile(f.FileName, f.ContentType, data);
                return new { Src = "/uploads/media/" + name };
            });
        });

        api.Post<UploadInitReq>("upload/init-multipart", (uid, r) =>
        {
            if (r.FileSize <= 0) throw Bad("不能上传空文件");
            var name = Path.GetFileName((r.FileName ?? "").Trim());
            if (name.Length == 0) throw Bad("缺少文件名");
            var id = "u_" + NewId();
            Uploads[id] = new Upload { Owner = uid, Name = name, Size = r.FileSize, SplitNum = (int)((r.FileSize + ShardSize - 1) / ShardSize) };
            return new { UploadId = id, ShardSize };
        });

        api.App.MapPost("/api/v1/upload/multipart", async ctx =>
        {
            var (form, data) = await ReadForm(ctx);
            await api.Run(ctx, false, uid =>
            {
                if (form == null || data == null) throw Bad("缺少分片数据");
                if (!Uploads.TryGetValue(form["upload_id"].ToString(), out var up) || up.Owner != uid) throw Bad("上传不存在或已被使用");
                if (!int.TryParse(form["split_index"], out var index) || index < 1 || index > up.SplitNum
                    || !int.TryParse(form["split_num"], out var count) || count != up.SplitNum)
                    throw Bad("分片序号不正确");
                long expected = index < up.SplitNum ? ShardSize : up.Size - (long)ShardSize * (up.SplitNum - 1);
                if (data.Length != expected) throw Bad("分片大小不正确");
                up.Parts[index] = data;
                return new { Etag = Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant(), PartNumber = index };
            });
        });

        api.Post<LinkReq>("talk/file-download-link", (uid, r) =>
        {
            if (r.MsgId == null || !Messages.TryGetValue(r.MsgId, out var m) || m.Conv.Mode != r.TalkMode
                || !Participants(m.Conv).Contains(uid) || m.DeletedBy.Contains(uid) || m.Revoked)
                throw NotFound("文件不存在或已撤回");
            if (m.File == null) throw Bad("该消息没有可下载的文件");
            var token = NewToken();
            Links[token] = (m.File, Now + LinkLifetime);
            return new { Url = "/files/dl/" + token };
        });

        // Capability link: no Authorization; the bytes go out with Content-Length.
        api.App.MapGet("/files/dl/{token}", (string token) =>
        {
            lock (Gate)
            {
                if (!Links.TryGetValue(token, out var link) || link.Expires <= Now)
                    return Results.Json(new { Code = 404, Message = "下载链接已失效" }, ChatServer.Json, statusCode: 404);
                return Results.File(link.File.Data, link.File.ContentType, link.File.Name);
            }
        });

        // Uploaded images and avatars are plain unauthenticated GETs.
        api.App.MapGet("/uploads/media/{name}", (string name) =>
        {
            lock (Gate)
                return Media.TryGetValue(name, out var f) ? Results.File(f.Data, f.ContentType) : Results.NotFound();
        });
    }
}
