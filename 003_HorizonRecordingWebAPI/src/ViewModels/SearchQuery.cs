/*
 * Describes a search: a time range, a list of typed filter values, and flags for internal and
 * external. Filter has no initializer, so it stays null when a request leaves it out.
 */
using Horizon.Recording.WebAPI.DB;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class SearchFilter
    {
        public SearchFilterType FilterType { get; set; }
        public String Value { get; set; }
    }

    public class SearchQuery
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<SearchFilter> Filter { get; set; }
        public bool Internal { get; set; }
        public bool External { get; set; }
    }
}
