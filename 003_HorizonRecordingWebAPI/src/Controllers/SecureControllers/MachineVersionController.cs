/*
 * Records the recording-agent and Horizon versions that a machine reports about itself, and only
 * machines that pass the MachineOnly policy can call it. The POST looks up the machine by name and
 * compares each reported version with the stored one. It writes to the database only when at least
 * one version differs. An unknown machine name is logged at debug level with the full payload and
 * gets a 400 response.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Orchestrator;
using Orchestrator.Common;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class MachineVersionController : Controller
    {
        /// <summary>
        /// Database context injected through the constructor; the machine lookup and the final save
        /// both go through it, so changes to the tracked machine entity are what SaveChangesAsync
        /// persists.
        /// </summary>
        private AppDBContext _context;

        public MachineVersionController(AppDBContext context)
        {
            _context = context;
        }

        [HttpPost]
        public async Task<IActionResult> Post(MachineVersion machineVersion)
        {
            Helpers.DBConfiguration dbConfig = new DBConfiguration(_context);
            Models.DBServiceSettings dbSettings = await dbConfig.GetDbConfig();

            // Both sides are lowercased before comparing, so a report for "PC01" matches a stored
            // "pc01"; if no row matches, the result is null.
            var machine = await _context.Machines.Where(x => x.Name.ToLower() == machineVersion.machineName.ToLower()).FirstOrDefaultAsync();
            if (machine == null)
            {
                LogManager.GetCurrentClassLogger().Debug("Failed to lookup machine: {0} in machine version controller, with details: {1}", machineVersion.machineName, Newtonsoft.Json.JsonConvert.SerializeObject(machineVersion));
                return BadRequest();
            }
            // Set when either version differs, so a repeat report with identical values returns
            // 200 without a database write.
            bool changed = false;
            if (machine.Version != machineVersion.RecordingVersion)
            {
                LogManager.GetCurrentClassLogger().Debug("Updating machine: {0} Recording version to: {1}", machine.Name, machineVersion.RecordingVersion);
                machine.Version = machineVersion.RecordingVersion;
                changed = true;
            }
            if (machine.HorizonVersion != machineVersion.HorizonVersion)
            {
                LogManager.GetCurrentClassLogger().Debug("Updating machine: {0} Horizon version to: {1}", machine.Name, machineVersion.HorizonVersion);
                machine.HorizonVersion = machineVersion.HorizonVersion;
                changed = true;
            }
            if (changed)
            {
                // The machine was loaded as a tracked entity, so assigning its properties above is
                // enough for this save to persist them.
                await _context.SaveChangesAsync();
            }
            return Ok();
        }
    }
}
