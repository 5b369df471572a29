namespace SpaceAce.Core.Scanning;

/// <param name="Root">Absolute directory path to scan.</param>
public sealed record ScanRequest(string Root, ScanMode Mode = ScanMode.Auto);
