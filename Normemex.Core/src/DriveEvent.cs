/*
 * Defines the events a drive-tracking component can report: a volume that needs onboarding, is
 * ambiguous, is unreadable or hits a limit; a drive mounting, unmounting or being indexed; a file
 * being opened; and a change to the drive list. Consumers can pattern-match on the nested record
 * types.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Net.NetworkInformation;
using MetadataExtractor;
using MetadataExtractor.Formats.Png;
using Docnet.Core;

namespace Normemex.Core
{
    public abstract record DriveEvent
    {
        public sealed record NeedsOnboarding(VolumeInfo Volume) : DriveEvent();
        /// <summary>
        /// Carries the closest known drive and its match score so the consumer can decide whether
        /// to accept it.
        /// </summary>
        public sealed record Ambiguous(VolumeInfo Volume, Drive Candidate, double Similarity) : DriveEvent();
        public sealed record Mounted(Drive Drive) : DriveEvent();
        public sealed record Unmounted(Drive Drive) : DriveEvent();
        public sealed record Indexing(IndexProgress Progress) : DriveEvent();
        public sealed record IndexFinished(Drive Drive, IndexProgress Progress) : DriveEvent();
        public sealed record Opened(FileRecord File, Drive Drive) : DriveEvent();
        public sealed record DriveLimitReached(VolumeInfo Volume) : DriveEvent();
        public sealed record Unreadable(VolumeInfo Volume) : DriveEvent();
        /// <summary>
        /// Has no data, so any two instances compare equal under record value equality.
        /// </summary>
        public sealed record DrivesChanged : DriveEvent;
    }
}
