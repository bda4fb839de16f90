/*
 * Exposes three static events (project build begin, project build end and active configuration
 * change) through one shared ProjectEventManager. The manager is created on first subscription and
 * replaced once its subscriptions drop to zero. The manager advises the solution build manager for
 * update-solution events, which supply configuration changes. It also keeps one ProjectBuildStatus
 * per project GUID, advised on that project's active buildable configuration, and those objects
 * raise the manager's build events. References counts every subscription; reaching zero unadvises
 * the build manager. ProjectRegistrations counts only build subscriptions: going from 0 to 1 hooks
 * project open/close and registers every loaded project, and returning to 0 unhooks and
 * unregisters them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace Jalvara.VisualStudio
{
  public static class ProjectEvents
  {
    private static ProjectEventManager s_instance;
    /// <summary>
    /// The manager advises COM services, so it is created on the main thread, blocking a background
    /// caller until the switch completes. A manager whose last handler left was unadvised, so a new
    /// one is created.
    /// </summary>
    private static ProjectEventManager getInstance()
    {
      if (s_instance == null || s_instance.References == 0)
      {
        if (ThreadHelper.CheckAccess())
        {
          s_instance = createInstance();
        }
        else
        {
          s_instance = ThreadHelper.JoinableTaskFactory.Run(async () =>
          {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return createInstance();
          });
        }
      }

      return s_instance;
    }

    public static event EventHandler<HierarchyEventArgs> OnBuildBegin
    {
      add
      {
        // Stores the result back so a replaced manager becomes the shared one before the handler
        // is attached.
        s_instance = getInstance();
        s_instance.BuildBegin += value;
        // Counting after attaching means the References setter never sees zero while this handler
        // is being added.
        s_instance.References++;
        // The first build subscriber (0 to 1) causes every loaded project to be registered for
        // build status callbacks.
        s_instance.ProjectRegistrations++;
      }

      remove
      {
        lock (typeof(ProjectEventManager))
        {
          if (s_instance != null)
          {
            s_instance.BuildBegin -= value;
            // When this reaches zero, the manager unadvises the build manager, and the next
            // subscription creates a fresh manager.
            s_instance.References--;
            // Reaching zero unhooks project open/close and unregisters all per-project callbacks.
            s_instance.ProjectRegistrations--;
          }
        }
      }
    }

    public static event EventHandler<ProjectBuildEndEventArgs> OnBuildEnd
    {
      add
      {
        s_instance = getInstance();
        s_instance.BuildEnd += value;
        s_instance.References++;
        s_instance.ProjectRegistrations++;
      }

      remove
      {
        lock (typeof(ProjectEventManager))
        {
          if (s_instance != null)
          {
            s_instance.BuildEnd -= value;
            s_instance.References--;
            s_instance.ProjectRegistrations--;
          }
        }
      }
    }

    public static event EventHandler<HierarchyEventArgs> OnAfterProjectCfgChange
    {
      add
      {
        // Configuration-change subscribers bump only References. On their own, they keep the build
        // manager advised but do not trigger per-project registration.
        s_instance = getInstance();
        s_instance.AfterProjectCfgChange += value;
        s_instance.References++;
      }

      remove
      {
        lock (typeof(ProjectEventManager))
        {
          if (s_instance != null)
          {
            s_instance.AfterProjectCfgChange -= value;
            s_instance.References--;
          }
        }
      }
    }

    /// <summary>
    /// Assigns the shared field itself as well as returning the instance, so the field is already
    /// set when a caller's own assignment runs.
    /// </summary>
    private static ProjectEventManager createInstance()
    {
      var svc = ServiceProvider.GlobalProvider.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>();
      s_instance = new ProjectEventManager(svc);
      return s_instance;
    }

    private sealed class ProjectEventManager : IVsUpdateSolutionEvents
    {
      private readonly IVsSolutionBuildManager svc;
      private int m_references;
      private uint buildMgrCookie;
      private int projectRegistrations;
      public event EventHandler<HierarchyEventArgs> AfterProjectCfgChange;

      public event EventHandler<HierarchyEventArgs> BuildBegin;

      public event EventHandler<ProjectBuildEndEventArgs> BuildEnd;

      /// <summary>
      /// Looked up from the global provider on every read rather than cached.
      /// </summary>
      public IVsSolution Solution => ServiceProvider.GlobalProvider.GetService<SVsSolution, IVsSolution>();
      public int ProjectRegistrations
      {
        get
        {
          return projectRegistrations;
        }
        // Registration happens only on a 0 to 1 transition, while deregistration runs on any set
        // to 0. For example, going 1→2 or 2→1 does nothing, and 1→0 unregisters all projects.
        set
        {
          var previous = projectRegistrations;
          projectRegistrations = value;

          if (value == 0)
          {
            deregisterProjects();
          }
          else if (value == 1 && previous == 0)
          {
            registerProjects();
          }
        }
      }

      internal int References {
        get => m_references;
        set {
          m_references = value;
          if (value == 0)
          {
            deregister();
          }
        }
      }

      /// <summary>
      /// Maps each project's GUID to the build status advised on that project's active
      /// configuration. Locked during open/close handling and during the bulk clear.
      /// </summary>
      private Dictionary<Guid, ProjectBuildStatus> configs = new Dictionary<Guid, ProjectBuildStatus>();

      internal ProjectEventManager(IVsSolutionBuildManager svc)
      {
        this.svc = svc;
        // Advising in the constructor requires the main thread, which getInstance arranges. The
        // cookie is kept for the later unadvise in deregister.
        svc.AdviseUpdateSolutionEvents(this, out buildMgrCookie).NoFail();
      }

      private void deregisterProjects()
      {
        ThreadHelper.JoinableTaskFactory.RunOnMainThread(() =>
        {
          // During shell shutdown, the event handlers and per-project callbacks are left as they
          // are.
          if (VsShellUtilities.ShellIsShuttingDown) return;

          SolutionEvents.OnAfterOpenProject -= onAfterOpenProject;
          SolutionEvents.OnBeforeCloseProject -= onBeforeCloseProject;

          // Taking a copy and clearing under the lock lets the Unregister calls run after the lock
          // is released.
          Dictionary<Guid, ProjectBuildStatus> copy;
          lock (configs)
          {
            copy = configs.ToDictionary(x => x.Key, x => x.Value);
            configs.Clear();
          }

          var _ = ServiceProvider.GlobalProvider.GetService<SVsSolution, IVsSolution>();
          copy.Values.ForEach(x => x.Unregister());
        });
      }

      private void onBeforeCloseProject(object sender, CloseProjectEventArgs e)
      {
        lock (configs)
        {
          // The entry is removed whether or not one existed. A null status is skipped when
          // unregistering.
          var guid = e.Hierarchy.GetProjectGuid();
          if (configs.TryGetValue(guid, out var buildStatus))
          {
            buildStatus?.Unregister();
          }
          configs.Remove(guid);
        }
      }

      private void onAfterOpenProject(object sender, OpenProjectEventArgs e)
      {
        registerBuildStatus(e.Hierarchy);
      }

      private void registerProjects()
      {
        ThreadHelper.JoinableTaskFactory.RunOnMainThread(() =>
        {
          // Hooks the open/close events before enumerating loaded projects. A project reported by
          // both paths still gets one status, because registerBuildStatus reuses an existing GUID
          // entry.
          SolutionEvents.OnAfterOpenProject += onAfterOpenProject;
          SolutionEvents.OnBeforeCloseProject += onBeforeCloseProject;

          foreach (var p in Solution.GetAllProjects(__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION))
          {
            registerBuildStatus(p);
          }
        });
      }

      private void deregister()
      {
        ThreadHelper.JoinableTaskFactory.RunOnMainThread(() =>
        {
          // Zeroing the cookie makes repeated calls skip the unadvise.
          if (svc != null && buildMgrCookie != 0)
          {
            svc.UnadviseUpdateSolutionEvents(buildMgrCookie);
            buildMgrCookie = 0;
          }
        });
      }

      int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate) => VSConstants.S_OK;

      int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand) => VSConstants.S_OK;

      int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate) => VSConstants.S_OK;

      int IVsUpdateSolutionEvents.UpdateSolution_Cancel() => VSConstants.S_OK;

      /// <summary>
      /// Discards the project's old status and builds a new one against the now-active
      /// configuration. Subscribers are notified only after that re-registration.
      /// </summary>
      int IVsUpdateSolutionEvents.OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
      {
        var guid = pIVsHierarchy.GetProjectGuid();
        unregisterBuildStatus(guid);
        registerBuildStatus(pIVsHierarchy, guid);

        AfterProjectCfgChange?.Invoke(this, new HierarchyEventArgs(pIVsHierarchy));
        return VSConstants.S_OK;
      }

      private void unregisterBuildStatus(Guid guid)
      {
        if (configs.TryGetValue(guid, out var config))
        {
          config.Unregister();
          configs.Remove(guid);
        }
      }

      /// <summary>
      /// A default GUID means "derive it from the hierarchy". When there is no entry and the active
      /// configuration is not buildable, nothing is stored, and the null status skips Register.
      /// </summary>
      private void registerBuildStatus(IVsHierarchy pIVsHierarchy, Guid guid = default)
      {
        if (guid == default) guid = pIVsHierarchy.GetProjectGuid();

        if (!configs.TryGetValue(guid, out var buildStatus))
        {
          var proj = pIVsHierarchy.GetVsProject();
          if (proj.GetActiveCfg() is IVsBuildableProjectCfg bProjCfg)
          {
            buildStatus = new ProjectBuildStatus(proj, bProjCfg, this);
            configs[guid] = buildStatus;
          }
          else
          {
            var _ = proj.GetName();
          }
        }
        // For an existing entry, Register re-checks the active configuration. For a new one, the
        // constructor has already advised, so Register returns early when the configuration is
        // unchanged.
        buildStatus?.Register();
      }

      private sealed class ProjectBuildStatus : IVsBuildStatusCallback
      {
        private readonly IVsProject project;
        private readonly ProjectEventManager mgr;
        private IVsBuildableProjectCfg cfg;
        private uint cookie;

        /// <summary>
        /// Advises the given configuration immediately when it is non-null, storing the cookie that
        /// Unregister and Register use.
        /// </summary>
        public ProjectBuildStatus(IVsProject project, IVsBuildableProjectCfg bcfg, ProjectEventManager mgr)
        {
          this.project = project;
          this.mgr = mgr;
          cfg = bcfg;
          cfg?.AdviseBuildStatusCallback(this, out cookie);
        }

        private void onAfterLoadProject(object sender, EventArgs e)
        {
          cfg = project.GetActiveCfg();
        }

        void onAfterLoadProject(object sender, LoadProjectEventArgs e)
        {
          if (e.RealHierarchy == project)
          {
            SolutionEvents.OnAfterLoadProject -= onAfterLoadProject;
          }
        }

        /// <summary>
        /// The cookie is not reset here. Register overwrites it when it re-advises.
        /// </summary>
        internal void Unregister()
        {
          if (cfg != null && cookie != 0)
          {
            cfg.UnadviseBuildStatusCallback(cookie).NoFail();
          }
        }

        /// <summary>
        /// pfContinue is left untouched, so the build continues. The project is cast to
        /// IVsHierarchy to fill the event args.
        /// </summary>
        public int BuildBegin(ref int pfContinue)
        {
          mgr.BuildBegin?.Invoke(mgr, new HierarchyEventArgs((IVsHierarchy)project));
          return VSConstants.S_OK;
        }

        public int BuildEnd(int fSuccess)
        {
          // Any nonzero fSuccess is reported as Succeeded = true.
          mgr.BuildEnd?.Invoke(mgr, new ProjectBuildEndEventArgs((IVsHierarchy)project, fSuccess != 0));
          return VSConstants.S_OK;
        }

        public int Tick(ref int pfContinue)
        {
          return VSConstants.S_OK;
        }

        /// <summary>
        /// Re-advises only when the active configuration differs from the advised one or no cookie
        /// is held. The old advise is dropped first. If there is no active configuration, nothing
        /// new is advised.
        /// </summary>
        internal void Register()
        {
          var newCfg = project.GetActiveCfg();

          if (newCfg == cfg && cookie != 0) return;

          Unregister();

          if (newCfg != null)
          {
            cfg = newCfg;
            newCfg.AdviseBuildStatusCallback(this, out cookie).NoFail();
          }
        }
      }
    }
  }
}
