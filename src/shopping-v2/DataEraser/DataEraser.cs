/*
 * Deletes users' cloud container data and retires inactive machine agents in a single command-line
 * run. Run authenticates the service user and loads both work lists from the database. It asks for
 * confirmation in interactive mode and waits out a grace period. Then it deletes containers
 * grouped by owner, and finally marks inactive agents whose host server is gone. Each phase gets a
 * fresh Results object, and per-item outcomes are signalled with DeletionException subclasses that
 * DeleteContainers catches and tallies. The shared AuthenticationManager switches between owner
 * and service-user identities, so the service user is authenticated again before the agent and
 * data-deleted database writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using log4net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.ExternalAPIs.Rackspace;
using Dorrevio.Net.ExternalAPIs.Rackspace.CloudAuth.V2;
using Dorrevio.Net.ExternalAPIs.Rackspace.OpenStackServers;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.ContainerAudit;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Authentication;
using LogLevel = log4net.Core.Level;

namespace Dorrevio.Service.DataEraser
{
    /// <summary>
    /// Thrown by Run when the interactive confirmation is declined; Main catches it apart from
    /// other exceptions so it exits with status 1 without a fatal log entry.
    /// </summary>
    public class UserAborted : Exception
    {
        public UserAborted(String msg = "Aborted by user") : base(msg){}
    }

    // `results` values contain counts of these things

    class DeletionException : Exception
    {
        /// <summary>
        /// Base of the per-item outcome exceptions; DeleteContainers maps each subclass to exactly
        /// one Results counter, and any other exception escapes the loop and ends the run.
        /// </summary>
        public DeletionException(String msg = null, Exception cause = null) : base(msg, cause) {}
    }
    /// <summary>
    /// Counted in Results.failed and logged as an error, e.g. when DeleteVolume returns false or
    /// the container is still listed afterwards.
    /// </summary>
    class DelFailed : DeletionException
    {
        public DelFailed(String msg = null, Exception cause = null) : base(msg, cause) {}
    }
    /// <summary>
    /// Counted in Results.errors and logged only as a warning.
    /// </summary>
    class DelError : DeletionException
    {
        public DelError(String msg = null, Exception cause = null) : base(msg, cause) {}
    }
    /// <summary>
    /// Counted in Results.skipped; DeleteAgentContainer throws it when a container is larger than
    /// the --skip-over-size limit.
    /// </summary>
    class DelSkip : DeletionException
    {
        public DelSkip(String msg = null, Exception cause = null) : base(msg, cause) {}
    }
    /// <summary>
    /// Wraps the would-be action, e.g. "(not) Deleting container X (dry run)"; since it derives
    /// from DelSkip, its catch clause must come before DelSkip's.
    /// </summary>
    class DrySkip : DelSkip
    {
        public DrySkip(String operation) : base("(not) " + operation + " (dry run)") {}
    }

    /// <summary>
    /// Per-phase tally; it supports only the "progress" and "summary" interpolation formats, and
    /// any other non-null format throws FormatException.
    /// </summary>
    class Results : IFormattable
    {
        public int ok;      // true successes
        public int skipped; // dryrun, can't auth (due to expiration or password change), etc.
        public int failed;
        public int errors;
        public int items; // = number of things to process in this run

        /// <summary>
        /// Sum of every recorded outcome, used as the zero-based index of the item currently being
        /// processed.
        /// </summary>
        public int done { get { return ok+skipped+failed+errors; } }

        public Results(int ct_todo) { items = ct_todo; }

        /// <summary>
        /// With ok=2, skipped=1, failed=0, errors=0 and items=10, "progress" yields "(4/10)", the
        /// position of the item about to be reported.
        /// </summary>
        public String ToString(String format=null, IFormatProvider provider=null)
        {
            if      (format == null)      return base.ToString();
            else if (format == "progress")return $"({done+1}/{items})";
            else if (format == "summary") return $"{ok} succeeded, {skipped} skipped, {failed} failed, {errors} errors";
            else                          throw new FormatException("unsupported format: " + format);
        }
    }

    public class DataEraser
    {
        // Instantiation
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DataEraser));
        private ContainerAuditManager caudit = new ContainerAuditManager(new ContainerAuditDataAccess());
        private AuthenticationManager auth = new AuthenticationManager();
        private DataEraserDataAccess database = new DataEraserDataAccess();

        private int delay = 5; // seconds to Sleep() before doing anything
        private String adminToken = PrivateCloudAuth_v2_0.GetAdminAuthToken();

        // CLI options
        private RunMode mode;
        private AppUserCredentials svc_creds;
        private Results results;

        private Boolean dryrun { get { return mode==RunMode.dryrun; } }
        /// <summary>
        /// Containers whose Size is strictly greater than this are skipped; with no
        /// --skip-over-size value it is Int64.MaxValue, so size never causes a skip.
        /// </summary>
        private long    max_size; // `Int64.parse(--max-size) || INT64_MAX`

        /// <summary>
        /// max_size is the raw option text; a non-null value is converted by ParseBytes, and the
        /// service credentials are read from application settings at construction.
        /// </summary>
        public DataEraser(int delay, RunMode mode=RunMode.interactive, String max_size=null)
        {
            this.delay = delay;
            this.mode = mode;

            svc_creds = new AppUserAuthViewModel {
                Username = AppSetting.Settings[WEBSITE_SETTING.WEBSITE_Service_User_Admin.ToString()],
                Password = AppSetting.Settings[WEBSITE_SETTING.WEBSITE_Service_Password_Admin.ToString()]
            };

            this.max_size = (max_size!=null) ? max_size.ParseBytes() : Int64.MaxValue;
        }

        /// <summary>
        /// With limit and skip_to both null, each list is taken whole; the same limit and skip_to
        /// apply to containers and agents separately.
        /// </summary>
        public void Run(int? limit=null, int? skip_to=null)
        {
            log.Debug("Data eraser run starting");

            // Fails fast with AuthenticationException before any database reads if the service
            // user cannot log in.
            AuthenticateServiceUser();
            // Sorting by owner keeps each user's items together. A null skip_to defaults to each
            // item's own ID, so nothing is skipped. If skip_to is 42, items are dropped until ID
            // 42 is reached, and every item is dropped if no ID matches.
            var ctns_to_delete=database.GetMachineAgentsMarkedForDataDeletion()
                .OrderBy(a => a.UserName)
                .ThenBy(a => a.CloudAccountId)
                .SkipWhile(a => a.ID != skip_to.GetValueOrDefault(a.ID))
                .Take(limit ?? Int32.MaxValue)
                .ToList();
            var agents_to_delete= database.GetInactiveAgents()
                .OrderBy(a => a.UserName)
                .ThenBy(a => a.CloudAccountId)
                .SkipWhile(a => a.ID != skip_to.GetValueOrDefault(a.ID))
                .Take(limit ?? Int32.MaxValue)
                .ToList();

            var confirm_prompt = $"Found {ctns_to_delete.Count} containers and {agents_to_delete.Count} agents to delete";
            log.Info(confirm_prompt);
            // Only interactive mode prompts; dryrun and forced proceed straight to the grace
            // period.
            if (mode == RunMode.interactive && !DorrevioUtil.confirm(confirm_prompt + ". Proceed?")) {
                throw new UserAborted("User didn't confirm; aborting");
            }

            log.Info($"Waiting {delay} seconds before starting (grace period)");
            // The delay is in seconds; e.g. 5 sleeps 5000 ms before anything is deleted.
            System.Threading.Thread.Sleep(delay * 1000);

            // A new Results per phase keeps progress numbering and the summary separate for
            // containers and agents.
            results = new Results(ctns_to_delete.Count);
            DeleteContainers(ctns_to_delete);

            results = new Results(agents_to_delete.Count);
            MarkMachineAgentsAsDeleted(agents_to_delete);
        }

        /// <summary>
        /// Makes two passes over the agents. The first authenticates as each owner to check whether
        /// the host server still exists and records the answer in IsDeleted. The second writes only
        /// the agents flagged there.
        /// </summary>
        private void MarkMachineAgentsAsDeleted(List<DeletedAgent> agents)
        {
            if (agents.Count == 0) {
                log.Info("Skipping inactive agent deletion (no agents to delete)");
                return;
            }

            log.Info($"Checking Cloud Servers for inactive-agent hosts");
            var ct = 0;
            foreach (var agent in agents) {
                try {
                    // The owner's token and servers URL are what ServerExists uses; on
                    // AuthenticationException they stay unset and the server check is still
                    // attempted.
                    var creds = auth.AuthenticateAs(agent.UserName, agent.CloudAccountId);
                    agent.CloudAuthToken = creds.CloudFilesToken;
                    agent.CloudServersBaseUrl = creds.CloudServersBaseUrl;
                } catch (AuthenticationException e) {
                    log.Warn($"Auth failed for agent {agent.ID}, continuing " +
                        $"anyway ({e.Message})");
                }

                ct++;
                var tododesc = $"{agent.ID} ({agent.MachineName})";
                // ServerExists also returns false for any host type other than cloudServer, so
                // such agents are always flagged for deletion.
                if (!agent.ServerExists()) {
                    agent.IsDeleted = true;
                    log.Info($"{results:progress} Host for inactive agent {tododesc} is gone; " +
                             $"agent will be deleted");
                } else {
                    agent.IsDeleted = false;
                    log.Info($"{results:progress} Host for inactive agent {tododesc} " +
                             $"still exists; agent deletion will be skipped");
                }
            }

            log.Info($"Beginning inactive agent deletion ({results.items} agents)");

            // The first pass switched the shared session to each owner, so the service user is
            // authenticated again before the database updates.
            AuthenticateServiceUser();

            foreach (var agent in agents) {
                var tododesc = $"{agent.ID} ({agent.MachineName})";

                if (!agent.IsDeleted) {
                    log.Info($"{results:progress} Skipping inactive agent {tododesc} " +
                             $"(not marked for deletion)");
                    results.skipped++;
                }
                else if (dryrun) {
                    log.Info($"{results:progress} Skipping inactive agent {tododesc} " +
                             $"(dry run)");
                    results.ok++;
                }
                else {
                    log.Info($"{results:progress} Marking inactive agent {tododesc} " +
                             $"as deleted");
                    database.UpdateAgentAsDeleted(agent, svc_creds.Username);
                    results.ok++;
                }
            }

            log.Info($"Done deleting inactive agents. Results: {results:summary}");
        }

        /// <summary>
        /// Runs under the owner's identity: it reads the account and container, applies the size
        /// limit, deletes the volume and verifies the result. It then switches to the service user
        /// to record the deletion. Outcomes other than success leave as DeletionException
        /// subclasses or authentication errors, which DeleteContainers classifies.
        /// </summary>
        private void DeleteAgentContainer(DeletedAgent agent)
        {
            var username = agent.UserName;
            var agentid = agent.ID.ToString();
            var container_name = agent.ContainerName;
            var tododesc=agent.TodoDesc();

            log.Debug("Beginning deletion process for " + tododesc);

            // The returned ticket is not used here; DeleteContainers has already copied the
            // owner's token onto the agent, and a failure here propagates to its auth-error
            // handling.
            auth.AuthenticateAs(agent.UserName, agent.CloudAccountId);

            var mgr = new DorrevioVolumeManager(agent.Datacenter);

            log.Debug("Collecting user details for " + tododesc);
            // The container count before deletion is the baseline for the post-delete check below.
            var precount = mgr.GetCFAccountDetails().ContainerCount;

            log.Debug("Collecting container details for " + tododesc);
            Container ctn = mgr.GetContainerDetails(container_name);
            if (ctn != null) {
                tododesc = $"{username}::{agentid}::{ctn}";
            }
            else {
                tododesc += " (nonexistent?)";
            }
            // When the container is null the lifted comparison is false, so a missing container is
            // not size-skipped and proceeds to deletion.
            if (ctn?.Size > max_size) {
                throw new DelSkip($"size limit exceeded; {ctn.Size} bytes > {max_size}");
            }

            log.Debug("Doing bogosity checks for " + tododesc);
            if (agent.Datacenter == null) {
                log.Warn($"Null datacenter for {username}::{agentid}; using {mgr.Region}");
                agent.Datacenter = mgr.Region;
            }

            var desc = "Deleting container " + tododesc;
            // The dry-run exit comes after the size check, so dry runs still report size-limit
            // skips distinctly.
            if (dryrun) {throw new DrySkip(desc); }
            log.Info($"{results:progress} {desc}");

            if (! mgr.DeleteVolume(container_name)) {
                throw new DelFailed("deletion failed");
            }

            log.Debug("Running post-delete sanity checks for " + tododesc);
            var postdetail = mgr.GetCFAccountDetails();

            log.Debug("Checking user still exists");
            // A missing account after deletion makes the process exit immediately with status 1,
            // without processing further items.
            if (postdetail == null) {
                log.Fatal("Something is horribly wrong. User '" + username +
                    "' missing after container deletion. We may have deleted the user " +
                    "instead of the container. Scream and die");
                Environment.Exit(1);
            }

            log.Debug("Checking post-delete container count");
            // With 5 containers before deletion and the container found, 4 are expected; if it was
            // not found, 5 are expected. A mismatch only warns.
            var expectcount = precount - ((ctn == null) ? 0 : 1);
            if (postdetail.ContainerCount != expectcount) {
                log.Warn($"Expected {expectcount} containers after " +
                    $"deletion of {tododesc}; account actually has {postdetail.ContainerCount} " +
                    $"(this may be fine if the user is doing something " +
                    $"unrelated with their containers right now)");
            }
            log.Debug("Checking that container is gone");
            // A container still present is a hard failure and the agent is not marked
            // data-deleted.
            if (mgr.ContainerExists(container_name)) {
                throw new DelFailed($"container still present after deletion");
            }

            log.Debug($"Marking agent {agent.ID} as data-deleted in the DB");
            // The database write needs the service user's session rather than the owner's.
            AuthenticateServiceUser();

            agent.IsCloudDataDeleted = true;

            // The container snapshot is recorded even if the database update throws; the exception
            // still propagates afterwards.
            try {
                database.UpdateAgentAsDataDeleted(agent, svc_creds.Username);
            }
            finally {
                caudit.RecordContainerSnapshot(agent);
            }

            log.Debug("Sanity checks pass; done with " + tododesc);
        }

        /// <summary>
        /// Used when the owner's account is a BadAccount: it marks the data as deleted in the
        /// database and audit without any cloud calls or re-authentication.
        /// </summary>
        private void ProcessInvalidUserContainer(DeletedAgent agent) {
            var tododesc=agent.TodoDesc();
            var desc = "Marking container " + tododesc + " owned by invalid user " +
                        agent.UserName + " as data-deleted";
            if (dryrun) {throw new DrySkip(desc); }
            log.Info($"{results:progress} {desc}");

            MachineAgentDataAccess.UpdateAgentForInvalidUsers(agent);
            agent.IsCloudDataDeleted = true;
            caudit.RecordContainerSnapshot(agent);
        }

        /// <summary>
        /// Authenticates once per owner group and picks a handler for the group. A BadAccount owner
        /// gets the database-only handler, and an auth failure gets a handler that fails every
        /// item. Each agent's outcome is then counted in results.
        /// </summary>
        private void DeleteContainers(List<DeletedAgent> agents)
        {
            if (agents.Count == 0) {
                log.Info("Skipping container deletion (no containers to delete)");
                return;
            }

            log.Info($"Beginning container deletion ({agents.Count} containers)");
            // Grouping by user name and account ID means one login per owner rather than per
            // container.
            foreach (var group in agents.GroupBy(a => new { a.UserName, a.CloudAccountId })) {
                var username = group.Key.UserName;
                var account_id = group.Key.CloudAccountId;
                LoginTicketData creds = null;
                // This default handler is used when the owner authenticates normally.
                Action<DeletedAgent> handler = DeleteAgentContainer;

                try {
                    creds = auth.AuthenticateAs(username, account_id);
                } catch (BadAccount e) {
                    log.Error($@"{results:progress} marking {group.Count()}
                             agents owned by {username} as data-deleted 
                             ({e.Message})".CleanMsg());
                    // The group falls back to database-only marking and the loop continues with
                    // the other owners.
                    handler = ProcessInvalidUserContainer;
                    // fail over to marking the data as deleted without touching
                    // rackspace, continuing outer loop
                } catch (Exception e) when (e.IsAuthErr()) {
                    log.Error($@"{results:progress} Failing {group.Count()}
                             agents owned by {username} ({e.Message})".CleanMsg());
                    // Every container in this group is then counted as failed without contacting
                    // the cloud.
                    handler = _ => {
                        throw new DelFailed($"owner failed auth");
                    };
                    // fail over to failing all container deletions, continuing outer loop
                }

                foreach (var agent in group) {
                    var desc = agent.TodoDesc();
                    // creds stays null for both fallback handlers, so the agents keep whatever
                    // token they already had.
                    if (creds != null) {
                        agent.CloudAuthToken = creds.CloudFilesToken;
                        agent.CloudServersBaseUrl = creds.CloudServersBaseUrl;
                    }
                    try {
                        handler(agent);
                        results.ok++;
                    } catch (Exception e) when (e.IsAuthErr()) {
                        var prefix = "Auth failure deleting " + desc;
                        var reason = ((e as WebException)?.Summary()) ?? e.Message;
                        log.Error($"{results:progress} {prefix} ({reason})");
                        // After one auth failure mid-group, the remaining containers of the same
                        // owner fail immediately instead of retrying the login.
                        handler = _ => {
                            throw new DelFailed($"owner failed auth");
                        };
                        results.failed++;
                    } catch (DrySkip e) {
                        log.Info($"{results:progress} {e.Message})");
                        results.skipped++;
                        continue;
                    } catch (DelFailed e) {
                        log.Error($"{results:progress} Failed to delete {desc} ({e.Message})");
                        results.failed++;
                        continue;
                    } catch (DelError e) {
                        log.Warn($"{results:progress} Error deleting {desc} ({e.Message})");
                        results.errors++;
                        continue;
                    } catch (DelSkip e) {
                        log.Info($"{results:progress} Skipping {desc} ({e.Message})");
                        results.skipped++;
                        continue;
                    }
                }
            }
            log.Info($"Done deleting containers. Results: {results:summary}");

        }

        /// <summary>
        /// Throws AuthenticationException when no ticket is returned or it is not authenticated,
        /// stopping the current phase.
        /// </summary>
        private void AuthenticateServiceUser() {
            log.Debug("Authing service user " + svc_creds.Username);
            var loginTicket = auth.Authenticate(svc_creds);
            if (loginTicket == null || !loginTicket.IsAuthenticated) {
                throw new AuthenticationException(
                    "Couldn't auth service user " + svc_creds.Username);
            }
        }
    }

    // The methods that are useful for this program, but arguably very
    // application specific, and possibly not something anyone else outside of
    // the data eraser would ever want to use
    static class Extensions
    {
        /// <summary>
        /// Non-cloudServer hosts are treated as nonexistent, so only cloud servers are looked up
        /// through the agent's servers base URL.
        /// </summary>
        public static bool ServerExists(this DeletedAgent agent)
        {
            if (agent.HostServerType != HostServerType.cloudServer) return false;

            var openstackServer = new OpenStackServers(agent.CloudServersBaseUrl);
            return openstackServer.ServerExists(agent.HostServerId);
        }

        /// <summary>
        /// The tag is the last underscore-separated part of the container name; e.g. container
        /// "x_y_z" for user bob and agent 7 gives "bob::7::z".
        /// </summary>
        public static String TodoDesc(this DeletedAgent agent)
        {
            var container_tag = agent.ContainerName.Split("_").Last();

            return $"{agent.UserName}::{agent.ID}::{container_tag}";
        }

        /// <summary>
        /// True for AuthError, an unwrapped AuthenticationException, or a response code of 401, 403
        /// or 497; both the grouping and per-agent catch filters rely on it.
        /// </summary>
        public static bool IsAuthErr (this Exception ex)
        {
            var resp_code=ex.RespCode();
            return (ex is AuthError || ex.Unwrapped() is AuthenticationException ||
                     resp_code==HttpStatusCode.Unauthorized ||
                     resp_code==HttpStatusCode.Forbidden ||
                     resp_code==(HttpStatusCode)497);
        }
    }
}
