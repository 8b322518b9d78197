// Stand-in for the host's Nonlinear.RawDataReader.Interfaces assembly, written from the plug-in's calls to it.
using System;

namespace Nonlinear.RawDataReader.Interfaces
{
    public enum Polarity
    {
        Positive,
        Negative
    }

    public enum ProfiledOrCentroided
    {
        Profile,
        Centroided
    }

    public enum EnergyLevel
    {
    }

    public class ScanDescription
    {
        public ScanDescription(TimeSpan retentionTime, int scanNumber, int percentRead, double precursorMz,
            ProfiledOrCentroided dataType, Polarity polarity, EnergyLevel energyLevel, int precursorCharge)
        {
            RetentionTime = retentionTime;
            ScanNumber = scanNumber;
            PercentRead = percentRead;
            PrecursorMz = precursorMz;
            DataType = dataType;
            Polarity = polarity;
            EnergyLevel = energyLevel;
            PrecursorCharge = precursorCharge;
        }

        public TimeSpan RetentionTime { get; }
        public int ScanNumber { get; }
        public int PercentRead { get; }
        public double PrecursorMz { get; }
        public ProfiledOrCentroided DataType { get; }
        public Polarity Polarity { get; }
        public EnergyLevel EnergyLevel { get; }
        public int PrecursorCharge { get; }
    }

    public interface ISingleBinScanData
    {
        float[] Mz { get; }
        float[] Intensities { get; }
        ScanDescription Description { get; }
    }

    public class SingleBinScanData : ISingleBinScanData
    {
        public SingleBinScanData(float[] mz, float[] intensities, ScanDescription description)
        {
            Mz = mz;
            Intensities = intensities;
            Description = description;
        }

        public float[] Mz { get; }
        public float[] Intensities { get; }
        public ScanDescription Description { get; }
    }
}
