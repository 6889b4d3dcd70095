using System.Collections;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Carries one device's digital-input state change. Nothing is validated, so null ids or a null
    /// table pass through unchanged.
    /// </summary>
    public class DigitalInputsManager
    {
        #region Fields

        private string _idDevice;

        private string _commonIdDevice;

        private Hashtable _digitalInputs;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the Id from the device which the state change
        /// </summary>
        public string IdDevice
        {
            get
            {
                return _idDevice;
            }
        }

        /// <summary>
        /// Gets the common Id.
        /// </summary>
        public string CommonIdDevice
        {
            get
            {
                return _commonIdDevice;
            }
        }

        /// <summary>
        /// Gets the new state from the digital inputs.
        /// </summary>
        public Hashtable DigitalInputs
        {
            get
            {
                return _digitalInputs;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalInputsManager"/> class.
        /// </summary>
        /// <param name="idDevice">The name of the device which the state change.</param>
        /// <param name="digitalInputs">The new state of the digital inputs.</param>
        public DigitalInputsManager(string idDevice, string commonIdDevice, Hashtable digitalInputs)
        {
            _idDevice = idDevice;
            _commonIdDevice = commonIdDevice;
            // The caller's Hashtable is stored by reference, so later changes to it show through
            // DigitalInputs.
            _digitalInputs = digitalInputs;
        }

        #endregion
    }
}
