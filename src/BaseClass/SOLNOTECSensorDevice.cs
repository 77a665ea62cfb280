/*
 * A device that measures power. powerMeter holds its readings, and each has-flag tells whether
 * that reading has been received.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
    }

    public class SOLNOTECPowerMeter
    {
        public double power;
        public double amperage;
        public double voltage;
        public double frequency;
        public bool hasPower;
        public bool hasAmperage;
        public bool hasVoltage;
        public bool hasFrequency;
    }
}
