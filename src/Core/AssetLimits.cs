/*
 * Defines the size and duration limits for asset imports and two record types that carry what is
 * learned about an import source and where it will be written.
 */
using System;
using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    // Size limits of the asset import. Every limit has a default.
    public sealed class AssetLimits
    {
        /// <summary>
        /// Each access builds a new instance from the default constants.
        /// </summary>
        public static AssetLimits Default
        {
            get
            {
                // The two audio arguments are passed explicitly even though the constructor
                // defaults match them.
                return new AssetLimits(
                    DefaultMaxImportFileMB, DefaultMaxModAssetsMB, DefaultMaxAudioSeconds, DefaultMaxCompressedAudioMB);
            }
        }

        public const int DefaultMaxImportFileMB = 50;
        public const int DefaultMaxModAssetsMB = 500;
        public const int DefaultMaxAudioSeconds = 600;
        public const int DefaultMaxCompressedAudioMB = 15;

        public long MaxImportFileBytes { get; }
        public long MaxModAssetsBytes { get; }
        public int MaxAudioSeconds { get; }
        public long MaxCompressedAudioBytes { get; }
        /// <summary>
        /// Converts back by integer division, which returns the stored megabyte count because the
        /// bytes were built from whole megabytes.
        /// </summary>
        public int MaxImportFileMB { get { return (int)(MaxImportFileBytes / (1024L * 1024L)); } }
        public int MaxModAssetsMB { get { return (int)(MaxModAssetsBytes / (1024L * 1024L)); } }
        public int MaxCompressedAudioMB { get { return (int)(MaxCompressedAudioBytes / (1024L * 1024L)); } }

        public AssetLimits(int maxImportFileMB, int maxModAssetsMB, int maxAudioSeconds = DefaultMaxAudioSeconds,
            int maxCompressedAudioMB = DefaultMaxCompressedAudioMB)
        {
            // Every limit is raised to at least 1, so zero or negative settings never disable a
            // check; the long factor keeps the byte count from overflowing int, e.g. 50 MB gives
            // 52,428,800 bytes.
            MaxImportFileBytes = Math.Max(1, maxImportFileMB) * 1024L * 1024L;
            MaxModAssetsBytes = Math.Max(1, maxModAssetsMB) * 1024L * 1024L;
            MaxAudioSeconds = Math.Max(1, maxAudioSeconds);
            MaxCompressedAudioBytes = Math.Max(1, maxCompressedAudioMB) * 1024L * 1024L;
        }
    }

    // An import source and what was found out about it.
    public sealed class ImportSource
    {
        public string FullPath;
        public string Extension;
        public AssetImportKind Kind;
        public long Length;
        public string StemRaw;
        public int Width;
        public int Height;
        public int VertexLines;
        public int FaceLines;
        public double? AudioSeconds;
        /// <summary>
        /// Starts as an empty list, so results can be added without a null check.
        /// </summary>
        public List<string> Checks = new List<string>();
    }

    // A resolved import destination.
    public sealed class ImportDestination
    {
        public string AssetsFolder;
        public string SubFolder;
        public string Stem;
        public string Extension;
        public string FullPath;
        public string MetaPath;
        /// <summary>
        /// An integer recorded with the resolved destination next to its stem, extension and paths.
        /// </summary>
        public int Suffix;
    }
}
