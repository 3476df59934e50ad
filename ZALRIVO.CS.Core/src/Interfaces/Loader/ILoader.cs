/*
 * Contract of the host that each component receives in Start. It exposes the shared logger,
 * configuration and command-line arguments, lets a component find peers by interface type, and
 * raises events as components start and stop. ITaskRunner runs a parameterless Task delegate in
 * the UI context that GetUIContextRunner returns.
 */
using System;
using System.Collections.Specialized;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.Interfaces.Loader
{
    public delegate void ComponentStateChangedHandler(ILoader sender, IComponent comp);
    public delegate void StartedUpHandler(ILoader loader);
    public delegate void Task();

    public interface ILoader : IComponent
    {
        event ComponentStateChangedHandler ComponentStarted;
        event ComponentStateChangedHandler StoppingComponent;
        event ComponentStateChangedHandler ComponentStopped;
        event StartedUpHandler StartedUp;

        ILogger Logger { get; }
        IConfiguration Configuration { get; }
        NameValueCollection Arguments { get; }

        IComponent[] GetRunningComponents();
        IComponent GetComponentByInterface(Type type);
        IComponent[] GetComponentsByInterface(Type type);

        void Shutdown();
        void MainLoop();
        ITaskRunner GetUIContextRunner();
    }

    public interface ITaskRunner
    {
        void RunTask(Task task);
    }
}
