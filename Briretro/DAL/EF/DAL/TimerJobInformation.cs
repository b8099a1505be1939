/*
 * Entity for the last run of one timer job, keyed by the job's name; the start time is stored as
 * UTC and read back as a DateTimeOffset at offset zero, since EF returns the column with Kind
 * Unspecified.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class TimerJobInformation
    {
        [Key]
        public string Name { get; set; }
        [Column("Started")]
        public DateTime StartedUtc { get; set; }
        public DateTime? Ended { get; set; }
        public string Message { get; set; }

        [NotMapped]
        public DateTimeOffset Started => new DateTimeOffset(DateTime.SpecifyKind(StartedUtc, DateTimeKind.Utc));
    }
}
