namespace VelbeTor.Desktop.Services;

/// <summary>服务器拒绝或连不上。消息可直接给用户看。</summary>
/// <param name="status">HTTP 状态码；0 表示请求没有到达服务器（断网、超时）。</param>
/// <param name="code">响应体里的业务错误码；没有时为 HTTP 状态码或 0。</param>
public sealed class ApiException(int status, int code, string message) : Exception(message)
{
    public int Status { get; } = status;

    public int Code { get; } = code;
}
