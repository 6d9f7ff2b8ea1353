using DalleVex.TEDS;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// This class adapts a <see cref="ITedsHwModule"/> into a 
	/// <see cref="ITedsDataModule"/>. Instances of this class
	/// are stored as individual channels in the <see cref="TedsMux"/>.
	/// </summary>
	public class TedsModuleAdapter : ITedsDataModule
	{
		private readonly ITedsHwModule _hwModule;
		private readonly int _channel;

		/// <summary>
		/// Construct an instance of this class to wrap a <see cref="ITedsHwModule"/> so 
		/// it can be used in the TedsMux.
		/// </summary>
		/// <param name="hwModule">The TedsHW instance.</param>
		/// <param name="channel">The 0-based channel of the TedsHW instance.</param>
		public TedsModuleAdapter(ITedsHwModule hwModule, int channel)
		{
			_hwModule = hwModule;
			_channel = channel;
		}

		public bool IsRunning { get; private set; }

		/// <summary>
		/// IsRunning records only the last call made through this adapter, not the state of the
		/// hardware module.
		/// </summary>
		public void StartTeds()
		{
			_hwModule.StartTeds(_channel);
			IsRunning = true;
		}

		public void StopTeds()
		{
			// StopTeds takes no channel, so calling it through any adapter stops the shared
			// hardware module.
			_hwModule.StopTeds();
			IsRunning = false;
		}

		public TedsDataEventArgs TedsScan()
		{
			return _hwModule.TedsScan(_channel);
		}

		public TedsDataEventArgs TedsRun(byte[] data)
		{
			return _hwModule.TedsRun(_channel, data);
		}
	}
}
