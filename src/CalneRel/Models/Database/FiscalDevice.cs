/*
 * Maps a configured fiscal device to the FiscalDevices table with an Id assigned on insert. New
 * instances start active, not default and not certified.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("FiscalDevices")]
    public class FiscalDevice
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        public string? Name { get; set; }
        
        public string? DeviceType { get; set; }
        
        public string? SerialNumber { get; set; }
        
        public string? ConnectionString { get; set; }
        
        /// <summary>
        /// The schema does not limit IsDefault to a single row; several devices stay marked default
        /// unless callers clear the others.
        /// </summary>
        public bool IsDefault { get; set; } = false;
        
        public bool IsActive { get; set; } = true;
        
        public DateTime CreatedDate { get; set; }
        
        public DateTime? LastUsedDate { get; set; }
        
        // Fiscal device specific settings
        public string? Configuration { get; set; }
        
        public bool IsCertified { get; set; } = false;
        
        public DateTime? CertifiedDate { get; set; }
    }
}
