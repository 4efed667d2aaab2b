/*
 * Holds two lists of strings, hosting parents and launch resources. Both start empty instead of
 * null, so callers can add to them directly.
 */
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class SearchParameters
    {
        public List<string> HostingParent { get; set; }        
        public List<string> LaunchResources { get; set; }

        public SearchParameters()
        {
            HostingParent = new List<string>();
            LaunchResources = new List<string>();
        }
    }
}
