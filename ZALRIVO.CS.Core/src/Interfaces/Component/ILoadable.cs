namespace ZALRIVO.CS.Core.Interfaces.Component
{
    /// <summary>
    /// Marks a component that the loader finds, instantiates and starts by itself.
    /// </summary>
    public interface ILoadable : IComponent
    {
    }
}
