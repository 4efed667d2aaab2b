/*
 * Entity for the service's settings row, holding a JSON configuration, two version numbers, a
 * GUID, a token key, a recording key and key-recovery salt data.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class ServiceSettings
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// V1SecretMigrationHelper deserializes this JSON into DBServiceSettings and writes it back
        /// indented.
        /// </summary>
        public string? ServiceConfigJson { get; set; }

        public int version { get; set; }
        public int platformVersion { get; set; }
        public string? ConfigGuid {  get; set; }

        public string? JWTTokenKey { get; set; }

        public byte[]? RecordingKey { get; set; }

        public byte[]? KeyRecoveryKdfSalt { get; set; }
        public string? KeyRecoveryWrappedSalt { get; set; }
        public int KeyRecoveryVersion { get; set; }
    }
}
