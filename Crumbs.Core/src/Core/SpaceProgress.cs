/*
 * Scan progress: item and byte counts plus a folder name.
 */
namespace Crumbs.Core;

public readonly record struct SpaceProgress(long Items, long Bytes, string Folder);
