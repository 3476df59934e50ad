using System;

using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.Core.Interfaces.Component
{
	/// <summary>
	/// Basic properties every subsystem has. All components should derive from this class.
	/// </summary>
	public abstract class AComponent : IComponent
	{
		private string id;
		private string name;
		private int prio;
		private bool startByDefault;
		private bool disabable;
		private bool running;
		private object startStopLock = new object();


		#region Constructor.
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="id">
		/// The component's full ID (e.g. ZALRIVO.CS.Core.Loader).
		/// </param>
		/// <param name="name">
		/// The component's "human" name (e.g. Loader).
		/// </param>
		/// <param name="priority">
		/// The priority (starting from low numbers to high ones), the components have to be started/stopped.
		/// </param>
		///<param name="startByDefault">
		/// Whether the component has to be started by default
		/// </param>
		/// <param name="disabable">
		/// Whether the component may be disabled or not after successful start.
		/// </param>
		public AComponent(string id, string name, int priority, bool startByDefault, bool disabable)
		{
			this.id                   = id;
			this.name                 = name;
			this.prio                 = priority;
			this.startByDefault       = startByDefault;
			this.disabable            = disabable;

		} // Constructor.
		#endregion


		#region Abstract methods for start and stop.
		/// <summary>
		/// This method actually does the start job.
		/// </summary>
		/// <param name="loader">
		/// The loader in use.
		/// </param>
		/// <remarks>Called <b>once</b> by the method <b>Start()</b></remarks>
		protected abstract void DoStart(ILoader loader);
		
		/// <summary>
		/// This method actually does the stop job.
		/// </summary>
		protected abstract void DoStop();
		#endregion


		#region Other virtual methods.
		/// <summary>
		/// This method is called right after a component has started succesfully.
		/// (Override this method, if required. Commonly used by the configuration)
		/// </summary>
		protected virtual void DoPostStart() {}
		#endregion


		#region Factory Methods.
		/// <summary>
		/// Determines whether this instance implements the given interface.
		/// </summary>
		/// <param name="iface">
		/// The interface to investigate.
		/// </param>
		/// <returns>
		/// <code>true</code> if this instance implements the given interface; otherwise, <code>false</code>.
		/// </returns>
		public bool ImplementsInterface(Type iface)
		{
			// We may have the interface type given.
			Type[] interfaces = this.GetType().GetInterfaces();
			foreach (Type theInterface in interfaces)
			{
				if (iface == theInterface)
				{
					// Yes. We have one interface implemented.
					return true;
				}
			}
			return false;
		} // ImplementsInterface()
		#endregion


		#region Implementation of IComponent.
		/// <summary>
		/// Read property for the component's ID.
		/// </summary>
		public string Id
		{
			get {return this.id;}
		} // Id


		public string Name
		{
			get {return this.name;}
		} // Name


		public int Priority
		{
			get {return this.prio;}
		} // Priority


		public bool StartByDefault
		{
			get {return this.startByDefault;}
		} // StartByDefault


		public bool Disabable
		{
			get {return this.disabable;}
		} // Disabable


		public bool IsRunning
		{
			get {return this.running;}
		} // IsRunning


		/// <summary>
		/// This method calls DoStart() once. It wraps all exceptions into a ComponentStateChangeException. If a 
		/// ComponentStateChangeException is given, it will pass that exception. If the component is already running,
		/// no action will take place.
		/// </summary>
		/// <param name="loader">
		/// The loader that is responsible for this component.
		/// </param>
		/// <exception cref="ZALRIVO.CS.Core.Interfaces.Component.ComponentStateChangeException">
		/// If the component fails to start properly, this exception will be thrown. If this exception is a 
		/// ComponentStateChangeException it will directly be passed to the loader, which will set the
		/// component in a failed and disabled stage, which means, that it will not be started at loader creation.
		/// </exception>
		public void Start(ILoader loader)
		{
			lock(startStopLock)
			{
				// If I am already running I won't do anything.
				if (this.IsRunning)
				{
					return;
				}

				try
				{
					this.DoStart(loader);
				}
				catch(Exception e)
				{
					// If it is already a ComponentStateChangeException, throw it.
					if (e is ComponentStateChangeException)
					{
						throw;
					}
					
					// Pack all other exceptions in a ComponentStateChangeException.
					throw new ComponentStateChangeException(e.Message, e);
				}

				// We recieved no exception -> assume the component is running :-)
				this.running = true;
			}

			// Call this after the lock has been left to avoid dead locks
 			this.DoPostStart();
		} // Start()


		/// <summary>
		/// This method calls DoStop() once. It wraps all exceptions into a ComponentStateChangeException.
		/// <param>
		/// If the component is in a stop state already, no action will take place.
		/// </param>
		/// </summary>
		/// <exception cref="ZALRIVO.CS.Core.Interfaces.Component.ComponentStateChangeException">
		/// If the component fails to stop properly, this exception will be thrown.
		/// </exception>
		public void Stop()
		{
			lock(startStopLock)
			{
				// If we are already in stop state, then don't do anything.
				if (!this.IsRunning)
				{
					return;
				}

				// Set the running flag to false, as below we actually do a DoStop and wanna indicate
				// externals that we are not running any more. If it fails, the external will recognize it
				// via the thrown exception
				this.running = false;

				try
				{
					this.DoStop();
				}
				catch(Exception e)
				{
					// If it is already a ComponentStateChangeException, throw it.
					if (e is ComponentStateChangeException)
					{
						throw;
					}

					throw new ComponentStateChangeException(e.Message);
				}
			}
		} // Stop()


		#endregion
	} // AComponent
} // ZALRIVO.CS.Core.Interfaces.Component
