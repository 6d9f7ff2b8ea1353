/*
 * Channel-addressed TEDS operations of a hardware module; StopTeds alone takes no channel.
 */
using DalleVex.TEDS;

namespace DalleVex.Om.PpcLib.Modules
{
	public interface ITedsHwModule
	{
		void StartTeds(int channel);
		void StopTeds();
		TedsDataEventArgs TedsScan(int channel);
		TedsDataEventArgs TedsRun(int channel, byte[] data);
	}
}
