// Stands in for the SyleRio web service's program catalogue of an organisation (Programs/GetOrgPrograms).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;

namespace SyleRioServer.Endpoints
{
    public static class OrgPrograms
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/api/Programs/GetOrgPrograms", (HttpContext ctx) => Auth.HandleAdmin(ctx, caller =>
                Json.Ok(new GetOrgProgramsResponse { Result = "Success", Data = Build(caller.Store, caller.User) })));
        }

        /// <summary>
        /// The programs, phases, session templates and questionnaires the caller's organisation
        /// sees (its own, and the defaults as presets), with where each is used; programs hidden
        /// from a trainer (ExcludedAdmins) are left out for that trainer.
        /// </summary>
        public static GetOrgProgramsResponseData Build(Store store, User caller)
        {
            string orgId = caller.OrgId;
            List<User> orgUsers = store.UsersOf(orgId).Where(u => !u.IsInvite).ToList();
            List<GetOrgProgramsResponseNTP> programs = new List<GetOrgProgramsResponseNTP>();
            foreach (StoredNTp stored in store.NTpsOf(orgId))
            {
                string[] excluded = (stored.Item.ExcludedAdmins ?? "").Split(',').Select(s => s.Trim()).ToArray();
                if (caller.Role == "ORG_ADMIN" && excluded.Contains(caller.Instance))
                {
                    continue;
                }
                GetOrgProgramsResponseNTP program = Clone(stored.Item);
                User owner = store.FindUser(stored.OwnerId);
                program.AdminName = owner != null ? owner.FullName : "";
                program.UsedByUsers = orgUsers.Where(u => u.Programs.Contains(program.Instance))
                    .Select(u => new UsedByUserInfo { FullName = u.FullName, Role = u.Role }).ToList();
                program.IsUsed = program.UsedByUsers.Count > 0;
                programs.Add(program);
            }

            // Which programs use each session template and questionnaire, through their phases.
            Dictionary<string, List<string>> used = new Dictionary<string, List<string>>();
            foreach (GetOrgProgramsResponseNTP program in programs.Where(p => !p.bDeleted))
            {
                foreach (GetOrgProgramsResponseNTPPhGroups group in (program.NTPPh ?? new string[0]).Select(store.FindPhase)
                    .Where(p => p != null && p.Item.SessionGroups != null).SelectMany(p => p.Item.SessionGroups))
                {
                    foreach (string id in new[] { group.Option1, group.Option2, group.Option3, group.sEADIdPre, group.sEADIdPost })
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            continue;
                        }
                        if (!used.ContainsKey(id))
                        {
                            used[id] = new List<string>();
                        }
                        if (!used[id].Contains(program.Instance))
                        {
                            used[id].Add(program.Instance);
                        }
                        StoredNTe nte = store.FindNTe(id);
                        if (nte != null && !string.IsNullOrEmpty(nte.Item.sEADId))
                        {
                            if (!used.ContainsKey(nte.Item.sEADId))
                            {
                                used[nte.Item.sEADId] = new List<string>();
                            }
                            if (!used[nte.Item.sEADId].Contains(program.Instance))
                            {
                                used[nte.Item.sEADId].Add(program.Instance);
                            }
                        }
                    }
                }
            }
            Func<string, List<string>> usedIn = id => used.ContainsKey(id) ? used[id].ToList() : new List<string>();

            List<StoredPhase> phases = store.PhasesOf(orgId).ToList();
            List<StoredNTe> templates = store.NTesOf(orgId).ToList();
            List<StoredEAD> questionnaires = store.EADsOf(orgId).ToList();
            Func<StoredNTe, GetOrgProgramsResponseNTe> nteOf = s =>
            {
                GetOrgProgramsResponseNTe item = Clone(s.Item);
                item.UsedInNTp = usedIn(item.Instance);
                return item;
            };
            Func<StoredEAD, GetOrgProgramsResponseEAD> eadOf = s =>
            {
                GetOrgProgramsResponseEAD item = Clone(s.Item);
                item.UsedInNTp = usedIn(item.Instance);
                return item;
            };

            return new GetOrgProgramsResponseData
            {
                NTp = programs.ToArray(),
                NTPPh = phases.Where(p => !p.IsPreset).Select(p => Clone(p.Item)).ToArray(),
                NTPPhPreset = phases.Where(p => p.IsPreset).Select(p => Clone(p.Item)).ToArray(),
                NTe = templates.Where(t => !t.IsPreset).Select(nteOf).ToArray(),
                NTePreset = templates.Where(t => t.IsPreset).Select(nteOf).ToArray(),
                EAD = questionnaires.Where(q => !q.IsPreset).Select(eadOf).ToArray(),
                EADPreset = questionnaires.Where(q => q.IsPreset).Select(eadOf).ToArray(),
                Purposes = store.Purposes.ToArray(),
                Admins = orgUsers.Where(u => u.Role == "ORG_ADMIN").Select(u => new ProgramAdminInfo { Instance = u.Instance, FullName = u.FullName }).ToList(),
            };
        }

        private static T Clone<T>(T item)
        {
            return JsonUtility.FromJson<T>(JsonUtility.ToJson(item));
        }
    }
}
