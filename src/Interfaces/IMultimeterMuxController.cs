using KeysightManager.Models;

namespace KeysightManager.Interfaces
{
    /// <summary>
    /// Configures an optional mux (e.g. a bed-of-nails matrix) ahead of a <see cref="IKeysight"/>
    /// measurement so current measurements can be routed through an external shunt resistor.
    /// </summary>
    public interface IMultimeterMuxController
    {
        /// <summary>
        /// Closes the required mux contacts to prepare a measurement on the selected channel.
        /// </summary>
        void Connect(MultimeterMuxContext context);

        /// <summary>
        /// Returns the mux to its relaxed state after the measurement completes.
        /// </summary>
        void Disconnect(MultimeterMuxContext context);
    }
}
