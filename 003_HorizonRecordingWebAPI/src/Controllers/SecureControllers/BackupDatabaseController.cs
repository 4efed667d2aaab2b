/*
 * Returns one GET response holding the full contents of six database sets, each read through the
 * injected AppDBContext into a DatabaseBackup object. Callers must satisfy the SERVICE_SETTINGS
 * authorization policy.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Orchestrator;
using System.Linq;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class BackupDatabaseController : ControllerBase
    {
        private AppDBContext _context;

        public BackupDatabaseController(AppDBContext context)
        {
            _context = context;
        }

        [HttpGet]
        public DatabaseBackup Get()
        {
            DatabaseBackup db = new DatabaseBackup();
            // Each set is read by its own ToList query, so every row of every table is loaded into
            // memory before the response is returned.
            db.Recordings = _context.Recordings.ToList();
            db.Segments = _context.Segments.ToList();
            db.Sessions = _context.Sessions.ToList();
            // Admins is filled from the LocalUsers set.
            db.Admins = _context.LocalUsers.ToList();
            db.Groups = _context.RecordingGroups.ToList();
            db.Settings = _context.ServiceSettings.ToList();
            return db;
        }
    }
}
