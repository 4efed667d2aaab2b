/*
 * Gathers the settings shown together: service settings, database connection, recording folder,
 * recording groups, local users and port settings. The two lists start empty, while every other
 * member, PortSettings included, stays null until filled.
 */
using Horizon.Recording.WebAPI.Models;
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class ServiceSettingsViewModel
    {
        public ServiceSettingsViewModel()
        {
            RecordingGroups = new List<ADGroup>();
            LocalUsers = new List<LocalUser>();
        }
        public DBServiceSettingsView ServiceSettings;
        public DBConnection dbConnection;
        public String RecordingFolder;
        public List<ADGroup> RecordingGroups;      
        public List<LocalUser> LocalUsers;
        public PortSettingsViewModel PortSettings { get; set; }
    }
}
