/*
 * Lists registered machines and deletes chosen machines with their auth tokens, under the
 * MANAGE_AGENTS authorization policy. The GET path writes an audit entry, then reads all machines
 * untracked and shapes them through MachineHelper, sorted by name. The POST path loads the
 * requested machines and, for each one, removes its matching tokens, the machine itself and then
 * writes an audit entry, saving after each step. It builds a per-machine result list as it goes.
 * Both paths share the request-scoped AppDBContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using FluentScheduler;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Services;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MANAGE_AGENTS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class MachineController : ControllerBase
    {
        private AppDBContext _context;
        public MachineController(AppDBContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<List<RegisteredMachine>> Get()
        {
            // The NameIdentifier claim's value becomes the audit user name; it is null when the
            // claim is absent.
            string userid = User.FindFirstValue(ClaimTypes.NameIdentifier);
            await _context.AuditTrail.AddAsync(new AuditItem()
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.ListMachines,
                AuditType = "AuditMachineList",
                UserName = userid,
            });
            // The audit entry is saved before the machine read, so the listing request is recorded
            // even if the read later fails.
            await _context.SaveChangesAsync();
            // The machines are only read and returned, so the context does not track them.
            List<Machine> CoreMachines = await _context.Machines.AsNoTracking().ToListAsync();
            List<RegisteredMachine> ret = MachineHelper.GetRegisteredMachines(CoreMachines).OrderBy(x => x.name).ToList();
            return ret;
        }

        [HttpPost]
        public async Task<List<MachineTaskResponse>> Post([FromBody]MachineTask value)
        {
            List<MachineTaskResponse> ResponseList = new List<MachineTaskResponse>();
            string userid = User.FindFirstValue(ClaimTypes.NameIdentifier);
            LogManager.GetCurrentClassLogger().Info("Attempting to remove {0} machines", value.machines.Count());
            // Only IDs that exist are loaded, so unknown IDs in the request get no entry in the
            // response list, and a repeated ID yields one machine.
            List<Machine> machines = await _context.Machines.Where(x => value.machines.Contains(x.ID)).ToListAsync();
            LogManager.GetCurrentClassLogger().Info("Removing {0} machines", machines.Count());
            foreach (Machine machine in machines)
            {
                // Each machine has its own try block, so one failure does not stop the rest, but
                // saves already made for that machine stay committed.
                try
                {
                    //remove AuthTokens related to the machine
                    if (value.taskType == MachineTask.TaskType.Delete)
                    {
                        List<TokenObject> tokens = new List<TokenObject>();
                        // Tokens of template machines are stored with the Template type and all
                        // others with machine, so the filter type follows IsTemplate.
                        DB.TokenType FilterType = DB.TokenType.machine;
                        if (machine.IsTemplate)
                        {
                            FilterType = DB.TokenType.Template;
                        }
                        // Both sides are lowercased, so a token named "PC01" matches a machine
                        // named "pc01".
                        tokens = await _context.AuthTokens.Where(x => x.Name.ToLower() == machine.Name.ToLower() && x.LogonType == FilterType).ToListAsync();
                        if (tokens != null && tokens.Count > 0)
                        {
                            LogManager.GetCurrentClassLogger().Info("Removing {0} AuthTokens belonging to {1}", tokens.Count(), machine.Name);
                            _context.AuthTokens.RemoveRange(tokens);
                            await _context.SaveChangesAsync();
                        }

                        // The success entry is added before the machine is removed; if the removal
                        // or audit save throws, the catch replaces it with a failure entry.
                        ResponseList.Add(new MachineTaskResponse()
                        {
                            id = machine.ID,
                            result = new ActionResponse()
                            {
                                Result = true
                            }
                        });

                        //remove the machine
                        _context.Machines.Remove(machine);
                        await _context.SaveChangesAsync();
                    }

                    // This audit entry is written for every task type, while only Delete changes
                    // data and adds a response.
                    AuditItem auditItem = new AuditItem()
                    {
                        Time = DateTime.UtcNow,
                        EventType = AuditType.DeleteMachines,
                        AuditType = "AuditMachineTaskDelete",
                        AffectedObject = machine.Name,
                        UserName = userid,
                    };
                    await _context.AuditTrail.AddAsync(auditItem);
                    await _context.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger().Error("Failed to delete auth token: {0}, error: {1}", machine.ID, e.ToString());
                    // Removing any earlier entry for this ID keeps exactly one result per machine.
                    ResponseList.RemoveAll(x => x.id == machine.ID);
                    ResponseList.Add(new MachineTaskResponse()
                    {
                        id = machine.ID,
                        result = new ActionResponse()
                        {
                            Result = false,
                            ErrorReason = e.ToString()
                        }
                    });
                }
            }
            // The list holds one entry per machine that was deleted or that failed.
            return ResponseList;
        }
    }
}
