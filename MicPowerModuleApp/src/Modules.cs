namespace MicPowerModuleApp
{
    using System.Collections.Generic;
    using DalleVex.Om.PpcLib.Modules;
    using DalleVex.TEDS;
    using MicPowerModule;

    /// <summary>
    /// The connected Mic Power Supply modules, found as the verbs find them.
    /// </summary>
    internal class Modules
    {
        /// <summary>
        /// The module list, which also runs the TEDS operations by input number.
        /// </summary>
        private readonly MicPowerSupplyModuleList modList = new MicPowerSupplyModuleList(true);

        /// <summary>
        /// Gets the modules in slot order.
        /// </summary>
        public IEnumerable<MicPowerSupplyModule> List => this.modList.GetMicPowerSupplyModuleList();

        /// <summary>
        /// Reads the TEDS of the microphone on an input.
        /// </summary>
        /// <param name="inputNumber">Input number, as in the module's ChList.</param>
        /// <returns>The TEDS fields, with null KeyValues when no TEDS was read.</returns>
        public TedsUiModel ReadTeds(int inputNumber)
        {
            var data = TedsAcquisition.Acquire(new TedsModuleAdapter(this.modList, inputNumber));
            return new TedsUiModel(new TedsData(data.BasicData));
        }
    }
}
