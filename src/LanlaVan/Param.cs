using System;

namespace LanlaVan
{
    /// <summary>
    /// Wrapper around a LanlaVan parameter handle. The handle is zero after a constructor fails.
    /// </summary>
    public class Param
    {
        public enum Type
        {
            //! The parameter identifier references an invalid parameter.
            Invalid = 0,

            //! 1-byte boolean parameter.
            Boolean = 1,

            //! 1-byte signed integer parameter.
            Int8 = 2,

            //! 2-byte signed integer parameter.
            Int16 = 3,

            //! 4-byte signed integer parameter.
            Int32 = 4,

            //! 1-byte unsigned integer parameter.
            UInt8 = 5,

            //! 2-byte unsigned integer parameter.
            UInt16 = 6,

            //! 4-byte unsigned integer parameter.
            UInt32 = 7,

            //! 4-byte IEEE 754 floating point parameter.
            Float = 8,

            //! Variable length visible string parameter.
            Text = 9,

            //! Variable length octet string parameter.
            Bytes = 10,

            //! Date and time of day format type (type 11/12 pack format)
            TimeOfDayWithDate = 12,

            //! Time differences format type (type 13/14 pack format)
            TimeDifference = 13,

            //! Standardized value format type (16-bit signed integer normailized 2**14 = 1.0)
            NormValueN2 = 33,

            //! Standardized value format type (32-bit signed integer normailized 2**30 = 1.0)
            NormValueN4 = 34,

            //! Bit Sequence (variable length octet string)
            BitSequenceV2 = 35,

            // PROFIdrive

            //! Date format type (type 50 pack format)
            Date = 50,

            //! Date and time of day format (without date) type (type 51/52 pack format)
            TimeOfDayWithoutDate = 52,

            //! Time difference format (with date) type (type 53 pack format)
            TimeDiffWithDate = 53,

            //!Time difference format (without date) type (type 55 pack format)
            TimeDiffWithoutDate = 54,

            //! One byte unsigned int, used for parameter data (also Octet string 1 byte or data type).
            Byte = 65,
            //! Two byte unsigned int, used for parameter data (also Octet string 2 bytes or data type).
            Word = 66,
            //! Four byte unsigned int, used for parameter data (also Octet string 4 bytes or data type Float).
            DWord = 67
        }

        public enum PhysicalSize
        {
            Invalid = 0,
            //! Length.
            Length = 1,
            //! Area.
            Area = 2,
            //! Volume.
            Volume = 3,
            //! Time.
            Time = 4,
            //! Force.
            Force = 5,
            //! Pressure.
            Pressure = 6,
            //! Mass.
            Mass = 7,
            //! Energy.
            Energy = 8,
            //! (Effective) power.
            EffectivePower = 9,
            //! Apparent power.
            ApparentPower = 10,
            //! Speed.
            Speed = 11,

            // technological
            //! Angle.
            Angle = 12,
            //! Velocity.
            Velocity = 13,
            //! Volume flow.
            VolumeFlow = 14,
            //! Mass flow.
            MassFlow = 15,
            //! Force of rotation.
            Torque = 16,
            //! Temperature.
            Temperature = 17,
            //! Temperature difference.
            TemperatureDifference = 18,
            //! Entropy.
            Entropy = 19,
            //! Enthalpy.
            Enthalpy = 20,
            //! Electric voltage.
            ElectricVoltage = 21,
            //! Electric current.
            ElectricCurrent = 22,
            //! Electric resistance.
            ElectricResistance = 23,

            // dimensionless
            //! Ratio.
            Ratio = 24,
            //! Relative humidity.
            RelativeHumidity = 25,
            //! Absolute humidity.
            AbsoluteHumidity = 26,
            //! Relative change, i.e. deltaI.
            RelativeChange = 27,
            //! Frequency.
            Frequency = 28,
            //! Force of rotation referred to rated motor torque.
            PerUnitTorque = 29,
            //! Power.
            Power_US = 30,

            //! Acceleration.
            Acceleration= 31,
            //! Jerk.
            Jerk= 32,
            //!Baudrate, speed of serial comunication.
            BaudRate= 33,
            //! Angular speed.
            AngularSpeed= 34,
            //! Leadscrew pitch.
            LeadscrewPitch= 35,
            //! Inertia.
            Inertia= 36,

            Capacity = 37,
            Inductivity = 38,

            KtLinear = 39,
            //! Position loop gain (rotary).
            KpRotary = 40,
            //! Position loop gain (linear).
            KpLinear = 41,
            //! Position loop gain speed adaptation.
            KpSpeedAdaptation = 42,
            //! Position loop gain for the speed in the MC case.
            KvPositionControlGain = 43,
            //! Position loop gain for the flux in the MC case.
            KfFluxControlGain = 44,

            ElectricConductance = 50,
            MagneticFlux = 51,

            //! User defined.
            UserDefined = 254,
        };

        //! Handle to the LanlaVan parameter.
        nint m_hParam = IntPtr.Zero;
        /// <summary>
        /// Native handle passed to every LanlaVan parameter call. Subclasses may replace it.
        /// </summary>
        public nint HParam
        {
            get { return m_hParam; }
            protected set { m_hParam = value; }
        }

        //! Whether this instance allocated the handle, and so releases it when it is collected.
        bool m_ownsHandle = false;

        /// <summary>
        /// Always allocates the handle as a DWord parameter, whatever value overload is used later.
        /// </summary>
        public Param()
        {
            nint hNewParam = IntPtr.Zero;

            // On failure the exception leaves the handle unset, so no handle is left to release.
            uint rc = API.LanlaVanParamAllocate(Type.DWord, out hNewParam);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamAllocate failed");

            HParam = hNewParam;
            m_ownsHandle = true;
        }

        ~Param()
        {
            if (m_ownsHandle)
                API.LanlaVanParamRelease(HParam);
        }

        /// <summary>
        /// Wraps an existing handle without allocating; this instance does not release it anywhere
        /// in this class.
        /// </summary>
        public Param(nint hParam)
        {
            HParam = hParam;
        }

        /// <summary>
        /// Allocates first (via this()), then sets the id.
        /// </summary>
        public Param(uint number, uint index)
            : this()
        {
            try
            {
                SetId(number, index);
            }
            catch
            {
                // The handle from this() is released here because the exception means the caller
                // never receives an object to clean up. The handle is then zeroed so it is not
                // used again.
                API.LanlaVanParamRelease(HParam);
                HParam = IntPtr.Zero;
                throw; // rethrow exception
            }
        }

        /// <summary>
        /// Goes through the (number, index) constructor, which already releases its own handle if
        /// SetId fails. This catch only covers a failure in SetValue.
        /// </summary>
        public Param(uint number, uint index, uint value)
            : this(number, index)
        {
            try
            {
                SetValue(value);
            }
            catch
            {
                // Same cleanup as the id constructor, for a failed value write.
                API.LanlaVanParamRelease(HParam);
                HParam = IntPtr.Zero;
                throw; // rethrow exception
            }
        }

        /// <summary>
        /// Sets the ID of the LanlaVan parameter.
        /// </summary>
        /// <param name="number">The parameter number to be set.</param>
        /// <param name="index">The index to be set.</param>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetId(uint number, uint index)
        {
            // Any result with non-zero severity bits (Information and Warning included) is raised
            // as an exception.
            uint rc = API.LanlaVanParamSetId(HParam, number, index);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetId failed");
        }

        /// <summary>
        /// Sets the value of the LanlaVan DWORD parameter.
        /// </summary>
        /// <param name="val">The value to be set.</param>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetValue(uint val)
        {
            // The allocating constructors create a DWord parameter, so this overload matches them.
            // The other overloads rely on the handle having a compatible type.
            uint rc = API.LanlaVanParamSetValueDWord(HParam, val);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetValueDWord failed");
        }

        /// <summary>
        /// Sets the value of the LanlaVan WORD parameter.
        /// </summary>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetValue(ushort val)
        {
            uint rc = API.LanlaVanParamSetValueWord(HParam, val);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetValueWord failed");
        }

        /// <summary>
        /// Sets the value of the LanlaVan Float parameter.
        /// </summary>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetValue(float val)
        {
            uint rc = API.LanlaVanParamSetValueFloat(HParam, val);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetValueFloat failed");
        }

        /// <summary>
        /// Sets the value of the LanlaVan Bytes parameter.
        /// </summary>
        /// <param name="val">The value to be set.</param>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetValue(byte[] val)
        {
            // Any type or length mismatch is reported through the returned code and raised as a
            // LanlaVanException.
            uint rc = API.LanlaVanParamSetValueBytes(HParam, val);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetValueBytes failed");
        }

        /// <summary>
        /// Sets the value of the LanlaVan string parameter.
        /// </summary>
        /// <param name="val">The value to be set.</param>
        /// <remarks>
        /// The result is either successful or unsuccessful.
        /// </remarks>
        public void SetValue(string val)
        {
            uint rc = API.LanlaVanParamSetValueText(HParam, val);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "LanlaVanParamSetValueText failed");
        }
    }
}
