/*
 * Two plain data holders with no behavior: one describes a deleted file by its former path, size
 * and deletion time, and the other holds a Steam account's identity, profile details, playtime and
 * ban status.
 */
using System;

namespace Bralaria
{
    internal class RecycleBinMeta
    {
        public string OriginalPath { get; set; } = "";
        public long FileSizeBytes { get; set; } = 0;
        /// <summary>
        /// Not nullable, so an unassigned deletion time reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime DeletedAt { get; set; } = DateTime.MinValue;
    }

    // ====================================================================
    //  STEAM ACCOUNT DATA CLASS
    // ====================================================================

    internal class SteamAccount
    {
        /// <summary>
        /// The only string without a nullable type; it starts empty instead of null.
        /// </summary>
        public string Steam64Id          { get; set; } = "";
        public string? AccountName       { get; set; }
        public string? PersonaName       { get; set; }
        public string? RealName          { get; set; }
        public string? ProfileUrl        { get; set; }
        public string? CountryCode       { get; set; }
        public int     Visibility        { get; set; }
        /// <summary>
        /// Nullable, unlike the ban fields, so a missing value stays distinct from a real one.
        /// </summary>
        public DateTime? AccountCreated  { get; set; }
        public int?    CS2MinutesPlayed  { get; set; }
        public bool    VacBanned         { get; set; }
        public int     VacBanCount       { get; set; }
        public int     GameBanCount      { get; set; }
        public bool    CommunityBanned   { get; set; }
        public bool    TradeBanned       { get; set; }
        /// <summary>
        /// Defaults to 0, like the ban counts, so an unfilled account shows 0 here too.
        /// </summary>
        public int     DaysSinceLastBan  { get; set; }
    }
}
