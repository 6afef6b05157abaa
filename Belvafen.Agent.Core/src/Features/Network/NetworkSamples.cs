namespace Belvafen.Agent.Core.Features.Network;

/// <summary>A DNS name that resolved to an address, so later traffic to the address can be named by site.</summary>
public sealed record DnsAnswer(string Domain, string Address);

/// <summary>Bytes an app sent out (<c>net.upload</c>).</summary>
public sealed record UploadSample(string App, long Bytes);

/// <summary>Bytes an app moved, and to which site when known (<c>web.data.app</c>, <c>web.data.site</c>).</summary>
public sealed record TrafficSample(string App, string? Domain, long Bytes);
