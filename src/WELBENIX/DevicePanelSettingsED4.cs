using SyreLix;
using System.Xml.Serialization;
using System.ComponentModel;

namespace WELBENIX
{
    /// <summary>
    /// A XML-serializable storeage class containing keyvalue pairs for ED4 panel settings.
    /// </summary>
    [XmlRoot("DevicePanelSettingsED4")]
    public class DevicePanelSettingsED4 : DevicePanelSettings
    {
        /// <summary>
        /// The device description.
        /// </summary>
        public string Description { get; set; } = null;
        /// <summary>
        /// The quadrature type used on channel 1.
        /// </summary>
        public ED4.EncoderType EncodersType1 { get; set; }
        /// <summary>
        /// The quadrature type used on channel 2.
        /// </summary>
        public ED4.EncoderType EncodersType2 { get; set; }
        /// <summary>
        /// The quadrature state used on channel 1.
        /// </summary>
        public QuadratureMode CounterMode1 { get; set; }  
        /// <summary>
        /// The quadrature state used on channel 2.
        /// </summary>
        public QuadratureMode CounterMode2 { get; set; }  
        /// <summary>
        /// Is the direction state set to decrement on channel 1?
        /// </summary>
        public bool NegativeDirection1 { get; set; }
        /// <summary>
        /// Is the direction state set to decrement on channel 2?
        /// </summary>
        public bool NegativeDirection2 { get; set; }
        /// <summary>
        /// Is the index state enabled on chanel 1?
        /// </summary>
        public bool IndexEnabled1 { get; set; }
        /// <summary>
        /// Is the index state enabled on chanel 2?
        /// </summary>
        public bool IndexEnabled2 { get; set; }
        /// <summary>
        /// Is the preset state set to happen when the index is detected on channel 1?
        /// </summary>
        public bool PresetEnabled1 { get; set; }
        /// <summary>
        /// Is the preset state set to happen when the index is detected on channel 2?
        /// </summary>
        public bool PresetEnabled2 { get; set; }
        /// <summary>
        /// The preset value that will be written to the EncoderCount register on channel 1.
        /// </summary>
        public int PresetValue1 { get; set; }
        /// <summary>
        /// The preset value that will be written to the EncoderCount register on channel 2.
        /// </summary>
        public int PresetValue2 { get; set; }
        /// <summary>
        /// The velocity filter value on channel 1.
        /// </summary>
        public byte VelocityFilter1 { get; set; }
        /// <summary>
        /// The velocity filter value on channel 2.
        /// </summary>
        public byte VelocityFilter2 { get; set; }
        /// <summary>
        /// Is the low alarm enabled on channel 1?
        /// </summary>
        public bool LowAlarmEnabled1 { get; set; }
        /// <summary>
        /// Is the low alarm enabled on channel 2?
        /// </summary>
        public bool LowAlarmEnabled2 { get; set; }
        /// <summary>
        /// Is the high alarm enabled on channel 1?
        /// </summary>
        public bool HighAlarmEnabled1 { get; set; }
        /// <summary>
        /// Is the high alarm enabled on channel 2?
        /// </summary>
        public bool HighAlarmEnabled2 { get; set; }
        /// <summary>
        /// Is the match alarm enabled on channel 1?
        /// </summary>
        public bool MatchAlarmEnabled1 { get; set; }
        /// <summary>
        /// Is the match alarm enabled on channel 2?
        /// </summary>
        public bool MatchAlarmEnabled2 { get; set; }
        /// <summary>
        /// Is the capture input enables?
        /// </summary>
        public bool CaptureInputEnabled1 { get; set; }
        /// <summary>
        /// Is Encoder #2 equals capture input enabled on channel 2?
        /// </summary>
        public bool CaptureInputEnabled2 { get; set; }
        /// <summary>
        /// The value of Low Value Setpoint on channel 1.
        /// </summary>
        public int LowValueSetpoint1 { get; set; }
        /// <summary>
        /// The value of Low Value Setpoint on channel 2.
        /// </summary>
        public int LowValueSetpoint2 { get; set; }
        /// <summary>
        /// The value of High Value Setpoint on channel 1.
        /// </summary>
        public int HighValueSetpoint1 { get; set; }
        /// <summary>
        /// The value of High Value Setpoint on channel 2.
        /// </summary>
        public int HighValueSetpoint2 { get; set; }
        /// <summary>
        /// The value of Match Value Setpoint on channel 1.
        /// </summary>
        public int MatchValueSetpoint1 { get; set; }
        /// <summary>
        /// The value of Match Value Setpoint on channel 2.
        /// </summary>
        public int MatchValueSetpoint2 { get; set; }
        /// <summary>
        /// The low value display limit on channel 1.
        /// </summary>
        public double LowValueDisplayLimit1 { get; set; }
        /// <summary>
        /// The low value display limit on channel 2.
        /// </summary>
        public double LowValueDisplayLimit2 { get; set; }
        /// <summary>
        /// The high value display limit on channel 1.
        /// </summary>
        public double HighValueDisplayLimit1 { get; set; }
        /// <summary>
        /// The high value display limit on channel 2.
        /// </summary>
        public double HighValueDisplayLimit2 { get; set; }
        /// <summary>
        /// The string to display under the Encoder value on channel 1.
        /// </summary>
        public string Displayunits1 { get; set; }
        /// <summary>
        /// The string to display under the Encoder value on channel 2.
        /// </summary>
        public string Displayunits2 { get; set; }
        /// <summary>
        /// The Scale factor value on channel 1.
        /// </summary>
        public double ScaleFactor1 { get; set; }
        /// <summary>
        /// The Scale factor value on channel 2.
        /// </summary>
        public double ScaleFactor2 { get; set; }

        /// <summary>
        /// The maximum value that the dial will rotate.  This value can be changed to a larger value to slow down the sensitivity of the dial.
        /// </summary>
        public uint DialMaxValue
        {
            // A larger maximum needs more input to sweep the dial, which lowers its sensitivity.
            get { return mDialMaxValue; }
            set { mDialMaxValue = value; }
        }
        /// <summary>
        /// The mode of which to update the Digital I/O virtual panel display.
        /// </summary>
        public UpdateMethod DigitalIOUpdateMethod { get; set; }
        /// <summary>
        /// The mode of which to update the encoder count virtual panel display.
        /// </summary>
        public UpdateMethod EncoderCountUpdateMethod { get; set; }
        /// <summary>
        /// The encoder count threshold at which an event is generated.  This is used when the UpdateMethod.Relative threshold value is used.
        /// </summary>
        public uint EncoderCountThreshold
        {
            // This is only consulted when an update method is set to the relative threshold mode.
            get { return mEncoderCountThreshold; }
            set { mEncoderCountThreshold = value; }
        }
        /// <summary>
        /// The mode of which to update the encoder status virtual panel display.
        /// </summary>
        public UpdateMethod EncoderStatusUpdateMethod { get; set; }
        /// <summary>
        /// The full path of the firmware file to reprogram.
        /// </summary>
        public string FirmwareDownloadPath { get; set; } = null;
        /// <summary>
        /// The size of the input buffer sent to the controller that can hold a maximum of (InputBufferSize / 120) commands.
        /// </summary>
        public uint InputBufferSize
        {
            get { return mInputBufferSize; }
            set { mInputBufferSize = value; }
        }
        /// <summary>
        /// The full path of the log file.
        /// </summary>
        public string LogFileName { get; set; }
        /// <summary>
        /// The acceleration in steps/second/second to use when moving the motor.
        /// </summary>
        public uint MotorAcceleration
        {
            get { return mMotorAcceleration; }
            set { mMotorAcceleration = value; }
        }
        /// <summary>
        /// The rate in steps/second to jog the motor.  This can be a positive number to jog the motor in a positive direction and negative to jog the motor in a negative direction.
        /// </summary>
        [DefaultValue(1000)]
        public int MotorJogRate
        {
            // MotorJogRate is signed so the sign of the rate carries the jog direction, while the
            // other motor rates are unsigned and have no direction.
            get { return mMotorJogRate; }
            set { mMotorJogRate = value; }
        }
        /// <summary>
        /// The rate in steps/second to step the motor.
        /// </summary>
        public uint MotorStepRate
        {
            get { return mMotorStepRate; }
            set { mMotorStepRate = value; }
        }
        /// <summary>
        /// The number of steps to move the motor each time the step motor button is clicked.
        /// </summary>
        public int MotorStepsToMove
        {
            // MotorStepsToMove is signed, so a negative count can be stored here.
            get { return mMotorStepsToMove; }
            set { mMotorStepsToMove = value; }
        }
        /// <summary>
        /// Jog the motor even when the jog button is up.  The motor will stop immediately when the jog button is released.
        /// </summary>
        public bool OptionJogMode { get; set; }
        /// <summary>
        /// The number of milliseconds each output event is sent to the controller.
        /// </summary>
        public uint OutputIntervalRate
        {
            get { return mOutputIntervalRate; }
            set { mOutputIntervalRate = value; }
        }
        /// <summary>
        /// The polling rate in milliseconds to retrieve data from the device.
        /// </summary>
        public uint PollRateInterval
        {
            get { return mPollRateInterval; }
            set { mPollRateInterval = value; }
        }
        /// <summary>
        /// The rate in milliseconds to update the virtual panel.
        /// </summary>
        public uint RefreshDisplayInterval
        {
            get { return mRefreshDisplayInterval; }
            set { mRefreshDisplayInterval = value; }
        }
        /// <summary>
        /// The number of samples to collect before updating the averaged velocity display.
        /// </summary>
        public uint SamplesToCollect
        {
            get { return mSamplesToCollect; }
            set { mSamplesToCollect = value; }
        }
        /// <summary>
        /// True if the Configuration tab is displayed.
        /// </summary>
        public bool ShowConfiguration
        {
            get { return mShowConfiguration; }
            set { mShowConfiguration = value; }
        }
        /// <summary>
        /// True if the Dial tab is displayed.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowDial
        {
            get { return mShowDial; }
            set { mShowDial = value; }
        }
        /// <summary>
        /// True if the Digital I/O tab is displayed.
        /// </summary>
        public bool ShowIO
        {
            get { return mShowIO; }
            set { mShowIO = value; }
        }
        /// <summary>
        /// Overwrite the log file if it exists when the panel is started, if false the log file will append the old log file.
        /// </summary>
        [DefaultValue(true)]
        public bool OverwriteLogFile
        {
            get { return mOverwriteLogFile; }
            set { mOverwriteLogFile = value; }
        }

        /// <summary>
        /// These initializers are the values a fresh object carries, including the one XmlRead
        /// returns when nothing could be read. Properties missing from a stored file keep them,
        /// because the serializer only sets the elements it finds.
        /// </summary>
        private uint mDialMaxValue = 500;
 	    /// <summary>
 	    /// With a threshold of 1, a relative update fires on every change of one count.
 	    /// </summary>
 	    private uint mEncoderCountThreshold = 1;
  	    /// <summary>
  	    /// With this default of 10000, the summary for InputBufferSize gives room for 10000 / 120 =
  	    /// 83 commands in integer division.
  	    /// </summary>
  	    private uint mInputBufferSize = 10000;
 	    private uint mMotorAcceleration = 10000;
	    /// <summary>
	    /// This must stay equal to the [DefaultValue(1000)] on MotorJogRate. XmlSerializer omits a
	    /// property whose value matches its DefaultValue attribute and does not set it on read, so
	    /// the field initializer is what restores it; if the two differ, a saved 1000 comes back as
	    /// the initializer's value.
	    /// </summary>
	    private int mMotorJogRate = 1000;
	    private uint mMotorStepRate = 1000;
	    private int mMotorStepsToMove = 1000;
 	    /// <summary>
 	    /// An interval of 1 ms sends output events as often as the timer allows.
 	    /// </summary>
 	    private uint mOutputIntervalRate = 1;
 	    /// <summary>
 	    /// The device is polled every 50 ms, twice per 100 ms display refresh below, so each
 	    /// refresh can draw on fresh data.
 	    /// </summary>
 	    private uint mPollRateInterval = 50;    
	    private uint mRefreshDisplayInterval = 100;
 	    private uint mSamplesToCollect = 100;
 	    /// <summary>
 	    /// Unlike ShowDial, ShowConfiguration and ShowIO carry no DefaultValue attribute, so their
 	    /// values are always written out and a stored false or true is restored as saved.
 	    /// </summary>
 	    private bool mShowConfiguration = true;
 	    /// <summary>
 	    /// This must stay true to match [DefaultValue(true)] on ShowDial, or a saved true is
 	    /// dropped on write and reloads as whatever this field starts with.
 	    /// </summary>
 	    private bool mShowDial = true;
 	    private bool mShowIO = true;
        /// <summary>
        /// This must stay true to match [DefaultValue(true)] on OverwriteLogFile, for the same
        /// reason as mShowDial.
        /// </summary>
        private bool mOverwriteLogFile = true;

        /// <summary>
        /// Reads all settings for the device into a DevicePanelSettingsED4 object.
        /// </summary>
        /// <param name="ed4">A reference to an ED4 object.</param>
        /// <returns>A populated DevicePanelSettingsED4 object or a new DevicePanelSettingsED4 object if the settings could not be read.</returns>
        public static DevicePanelSettingsED4 XmlRead(ED4 ed4)
        {
            // A null result from the base reader, such as when no settings have been stored for
            // this device, falls back to a new object, so callers always get a non-null instance
            // holding the field defaults below. The cast assumes the base reader returns an object
            // of the requested type whenever it returns anything.
            return (DevicePanelSettingsED4)XmlRead(typeof(DevicePanelSettingsED4), "ED4", ed4.ToString()) ?? new DevicePanelSettingsED4();
        }
        /// <summary>
        /// Writes all settings for the device.
        /// </summary>
        /// <param name="ed4">A reference to an ED4 object.</param>
        /// <returns>True on success.</returns>
        public bool XmlWrite(ED4 ed4)
        {
            // Settings are keyed by the literal "ED4" plus the device's ToString() text, the same
            // pair XmlRead uses, so a device whose ToString() changes will no longer find its
            // earlier settings.
            return base.XmlWrite("ED4", ed4.ToString());
        }
    }
}
