/*
 * Pairs a temporary download identifier with the time it expires.
 */
using System;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class TempDownloadID
    {
        public string ID { get; set; }
        public DateTime Expiry { get; set; }
    }
}
