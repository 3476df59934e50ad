using System;

namespace ZALRIVO.CS.Core.Interfaces.Component
{
    public interface IComponent
    {
        string Id { get; }
        string Name { get; }
        int Priority { get; } // The higher the number the sooner it is loaded and the later it will be unloaded
        bool StartByDefault { get; } // Whether or not the component should be started by default
        bool Disabable { get; } // Whether or not the component may be disabled by the user
        bool IsRunning { get; }

        void Start(ZALRIVO.CS.Core.Interfaces.Loader.ILoader loader);
        void Stop();
        bool ImplementsInterface(Type iface);
    }
}
