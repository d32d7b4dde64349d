/*
 * Resolves a request's client IP and classifies addresses as private. GetClientIpAddress trusts
 * X-Forwarded-For and X-Real-IP only when the connection comes from a local proxy; otherwise it
 * returns the remote address. IsValidIpAddress guards the header values and the string overload of
 * IsPrivateIpAddress, which hands off to the byte-level check.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Web.Utils;

/// <summary>
/// IP 连接帮助类
/// </summary>
public static class IpHelper
{
    /// <summary>
    /// 获取真实的客户端IP地址
    /// 优先级：X-Forwarded-For > X-Real-IP > RemoteIpAddress
    /// </summary>
    /// <param name="context">HTTP上下文</param>
    /// <returns>客户端IP地址</returns>
    public static string? GetClientIpAddress(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var remoteIp = context.Connection.RemoteIpAddress;

        // 如果连接的远程IP是本地代理地址，则从HTTP头中获取真实IP
        if (remoteIp == null || IPAddress.IsLoopback(remoteIp)
            || remoteIp.Equals(context.Connection.LocalIpAddress))
        {
            // 检查X-Forwarded-For头（取最右侧的条目，即由本地代理追加的客户端地址）
            var forwardedFor = context.Request.Headers["X-Forwarded-For"].ToString();
            var ip = forwardedFor
                .Split(',')
                .Select(s => s.Trim())
                .LastOrDefault(s => s.Length > 0);

            if (IsValidIpAddress(ip))
            {
                return ip;
            }

            // 检查X-Real-IP头（某些代理服务器使用）
            var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
            if (IsValidIpAddress(realIp))
            {
                return realIp;
            }
        }

        // 如果既没有X-Forwarded-For也没有X-Real-IP，则使用RemoteIpAddress
        if (remoteIp != null)
        {
            // 如果是IPv4映射的IPv6地址，转换为IPv4
            if (remoteIp.IsIPv4MappedToIPv6)
            {
                remoteIp = remoteIp.MapToIPv4();
            }

            return remoteIp.ToString();
        }

        return null;
    }
    /// <summary>
    /// 验证IP地址是否有效
    /// </summary>
    /// <param name="ip">IP地址</param>
    /// <returns>是否有效</returns>
    public static bool IsValidIpAddress(string? ip)
    {
        return !string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out _);
    }

    /// <summary>
    /// 判断是否为内网IP地址
    /// IPv4 私有范围: 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16
    /// IPv6 本地范围: fc00::/7, fe80::/10
    /// 本地回环: 127.0.0.0/8, ::1
    /// </summary>
    /// <param name="ip">IP地址</param>
    /// <returns>是否为内网IP</returns>
    public static bool IsPrivateIpAddress(string? ip)
    {
        if (IsValidIpAddress(ip) == false)
        {
            return false;
        }

        return IsPrivateIpAddress(IPAddress.Parse(ip!));
    }
    /// <summary>
    /// 判断是否为内网IP地址
    /// </summary>
    /// <param name="ipAddress">IPAddress格式IP地址</param>
    /// <returns>是否为内网IP</returns>
    public static bool IsPrivateIpAddress(IPAddress ipAddress)
    {
        if (ipAddress.IsIPv4MappedToIPv6)
        {
            ipAddress = ipAddress.MapToIPv4();
        }

        var addressBytes = ipAddress.GetAddressBytes();

        // IPv4 私有地址检查
        if (addressBytes.Length == 4)
        {
            //  = 10.0.0.0/8
            if (addressBytes[0] == 10)
            {
                return true;
            }

            // = 172.16.0.0/12
            if (addressBytes[0] == 172 && addressBytes[1] >= 16 && addressBytes[1] <= 31)
            {
                return true;
            }

            // = 192.168.0.0/16
            if (addressBytes[0] == 192 && addressBytes[1] == 168)
            {
                return true;
            }

            // = 127.0.0.0/8（本地回环）
            if (addressBytes[0] == 127)
            {
                return true;
            }
        }
        else if (addressBytes.Length == 16) // IPv6 私有地址检查
        {
            // fc00::/7 (唯一本地地址)
            if ((addressBytes[0] == 0xFC) || (addressBytes[0] == 0xFD))
            {
                return true;
            }

            // fe80::/10 (链路本地地址)
            if (addressBytes[0] == 0xFE && (addressBytes[1] & 0xC0) == 0x80)
            {
                return true;
            }

            // ::1 (回环地址)
            if (ipAddress.Equals(IPAddress.IPv6Loopback))
            {
                return true;
            }
        }

        return false;
    }
}
