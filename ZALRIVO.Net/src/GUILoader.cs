using System;
using System.Threading;
using System.Windows.Forms;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.Core.Loader
{
	/// <summary>
	/// Starts the loader with a Windows Forms message loop on the main thread; the loader's
	/// main loop runs on a worker thread and hands UI work to the main thread.
	/// </summary>
	public class GUILoader : ITaskRunner
	{
		private readonly Control uiContext;

		private GUILoader()
		{
			uiContext = new Control();
			uiContext.CreateControl();
			IntPtr handle = uiContext.Handle; // binds the control to this (the UI) thread
		}

		/// <summary>
		/// Runs the task on the UI thread and returns when it has run.
		/// </summary>
		public void RunTask(Task task)
		{
			if (uiContext.InvokeRequired)
				uiContext.Invoke(task);
			else
				task();
		}

		[STAThread]
		private static void Main(string[] args)
		{
			GUILoader runner = new GUILoader();
			Loader loader = new Loader(args, runner);

			Thread mainLoop = new Thread(delegate()
			{
				loader.MainLoop();
				runner.uiContext.BeginInvoke(new MethodInvoker(Application.ExitThread));
			});
			mainLoop.Name = "MainLoop";
			mainLoop.Start();

			Application.Run();
			mainLoop.Join();
		}
	}
}
