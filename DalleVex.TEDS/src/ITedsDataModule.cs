using System.Diagnostics.CodeAnalysis;

namespace DalleVex.TEDS
{
    /// <summary>
    /// Teds Data Module Interface
    /// </summary>
    public interface ITedsDataModule
    {
        /// <summary>
        /// Is module currently running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Start the data module running
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        void StartTeds();

        /// <summary>
        /// Stop the data module running
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        void StopTeds();

        /// <summary>
        /// Run a Teds Template 0x00 - Done with Arg
        /// </summary>
        /// <returns>Read/write data string</returns>
        TedsDataEventArgs TedsScan();

        /// <summary>
        /// Run a TEDS Template 
        /// </summary>
        /// <param name="data">Array of data point values.  Initial byte is template id</param>
        /// <returns>Returned array of data point values.  Initial byte is template id</returns>
        TedsDataEventArgs TedsRun(byte[] data);
    }
}
