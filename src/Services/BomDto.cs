/*
 * Immutable positional record carrying one BOM's codes, product fields, major/minor version,
 * status, row version and creation time.
 */
using System;

namespace BOMInventoryClient.Services
{
    /// <summary>
    /// Record equality compares every field, including RowVersion.
    /// </summary>
    public sealed record BomDto(
        long Id,
        string BomCode,
        string CategoryCode,
        string ProductName,
        string ProductPn,
        int VersionMajor,
        int VersionMinor,
        string Status,
        int RowVersion,
        DateTimeOffset CreatedAt);
}
