/*
 * Packs a license key's fields into a fixed 10-byte blob and unpacks them again. The first eight
 * bytes form a little-endian 64-bit word holding edition, quantity, expiry days and license pack
 * id; the last two bytes form a 16-bit word holding format version, flags and license type.
 * GetRawData produces the blob and the byte-array constructor reverses it, so both must use the
 * same shifts, and GetSignatureData appends the normalized registration name to that blob.
 */
#region Using Directives

using System;
using System.Text;

#endregion

namespace GaltaVan.Licensing
{
	internal class RegistrationData
	{
		private const byte CurrVersion = 1;

		/// <summary>
		///   Length of the signature data in BYTES.
		/// </summary>
		public const int SignatureDataLength = 40;

		/// <summary>
		///   Length of decoded key blob in BYTES (71 bits)
		/// </summary>
		public const int KeyDataLength = 10;

		/// <summary>
		/// First-word layout: edition is bits 0–4, quantity bits 5–16, expiry days bits 17–32 and
		/// license pack id bits 33–58. Each shift is the previous shift plus the previous width, so
		/// widening one field moves every field after it and changes the blob format.
		/// </summary>
		private const int ProductEditionShift = 0;

		private const int ProductEditionBits = 5;

		private const int QuantityShift = ProductEditionShift + ProductEditionBits;

		private const int QuantityBits = 12;

		private const int ExpiryDaysShift = QuantityShift + QuantityBits;

		private const int ExpiryDaysBits = 16;

		private const int LicensePackShift = ExpiryDaysShift + ExpiryDaysBits;

		private const int LicensePackBits = 26;

		/// <summary>
		/// Second-word layout: version is bits 0–2, flags bits 3–8 and license type bits 9–11.
		/// These shifts are literals, so they must be kept in step with the widths by hand.
		/// </summary>
		private const int VersionShift = 0;

		private const int VersionBits = 3;

		private const int FlagsShift = 3;

		private const int FlagsBits = 6;

		private const int LicenseTypeShift = 9;

		private const int LicenseTypeBits = 3;

		public static readonly DateTime BaseTime = new DateTime(2000, 1, 1);

		/// <summary>
		/// These are the largest values each field's width can hold. The constructor does not check
		/// against them, so values must stay in range for the blob to decode back to the same
		/// fields.
		/// </summary>
		public const int MaxProductEdition = 31;

		public const int MaxQuantity = 4095;

		private const int MaxExpiryDays = 0xFFFF;

		private const int MaxLicensePackId = 0x3FFFFFF;

		private const int MaxFlagsValue = 0x3F;

		private const int MaxLicenseTypeValue = 7;

		private const int MaxVersionValue = 7;

		private string m_registrationName;

		private int m_productEdition;

		private RegistrationFlags m_flags;

		private LicenseType m_licenseType;

		private int m_licensePackId;

		private int m_quantity;

		private int m_expiryDays;

		#region Constructors

		public RegistrationData(string registrationName,
		                        RegistrationFlags flags,
		                        LicenseType licenseType,
		                        int productEdition,
		                        int licensePackId,
		                        int quantity,
		                        DateTime expirationDate)
		{
			// Values are stored unchecked. For example, an expiry 1.5 days after BaseTime is
			// rounded up to 2.
			m_productEdition = productEdition;
			m_registrationName = registrationName;
			m_flags = flags;
			m_licenseType = licenseType;
			m_quantity = quantity;
			m_licensePackId = licensePackId;

			// Round all timing up to full whole days
			m_expiryDays = (int) Math.Ceiling((expirationDate - BaseTime).TotalDays);
		}

		/// <summary>
		/// Rebuilds the fields from a 10-byte blob. It throws ArgumentNullException on null, and
		/// ArgumentException on a wrong length or a version field other than 1.
		/// </summary>
		public RegistrationData(string registrationName, byte[] rawData)
		{
			if (rawData == null)
				throw new ArgumentNullException("rawData");
			if (rawData.Length != KeyDataLength)
				throw new ArgumentException("Invalid data", "rawData");

			// Assembles bytes 0–7 least significant first, which is the byte order GetRawData
			// emits.
			ulong dataUnit1 = (ulong) rawData[0] +
			                  (((ulong) rawData[1]) << 8) +
			                  (((ulong) rawData[2]) << 16) +
			                  (((ulong) rawData[3]) << 24) +
			                  (((ulong) rawData[4]) << 32) +
			                  (((ulong) rawData[5]) << 40) +
			                  (((ulong) rawData[6]) << 48) +
			                  (((ulong) rawData[7]) << 56);

			uint dataUnit2 = (uint) (rawData[8] + (((uint) rawData[9]) << 8));

			uint version = (dataUnit2 >> VersionShift) & 7;
			if (version != 1)
				throw new ArgumentException("Invalid data", "rawData");

			m_flags = (RegistrationFlags) (byte) ((dataUnit2 >> FlagsShift) & 0x3F);
			m_licenseType = (LicenseType) (short) ((dataUnit2 >> LicenseTypeShift) & 7);

			// A null name becomes empty. The name is trimmed here, but not in the other
			// constructor.
			m_registrationName = (registrationName ?? "").Trim();
			m_productEdition = (int) ((dataUnit1 >> ProductEditionShift) & 0x1F);
			m_quantity = (int) ((dataUnit1 >> QuantityShift) & 0xFFF);
			m_licensePackId = (int) ((dataUnit1 >> LicensePackShift) & 0x3FFFFFF);

			m_expiryDays = (int) ((dataUnit1 >> ExpiryDaysShift) & 0xFFFF);
		}

		#endregion

		#region Public Properties

		public string RegistrationName
		{
			get { return m_registrationName; }
		}

		public int ProductEdition
		{
			get { return m_productEdition; }
		}

		public RegistrationFlags Flags
		{
			get { return m_flags; }
		}

		public int LicensePackId
		{
			get { return m_licensePackId; }
		}

		public int Quantity
		{
			get { return m_quantity; }
		}

		public int ExpiryDays
		{
			get { return m_expiryDays; }
		}

		public LicenseType LicenseType
		{
			get { return m_licenseType; }
		}

		#endregion

		#region Public Methods

		public byte[] GetSignatureData()
		{
			// The signature data is the raw data plus the case-normalized registration name
			byte[] rawData = GetRawData();
			// The name is trimmed and lowercased invariantly before UTF-8 encoding, so names that
			// differ only in case or surrounding spaces give the same data. For example, " Dev
			// Team " becomes "dev team", 8 bytes, giving an 18-byte result; a null or empty name
			// yields the 10 raw bytes alone.
			if (!String.IsNullOrEmpty(m_registrationName))
			{
				string normRegName = m_registrationName.Trim().ToLowerInvariant();
				var nameEncoding = new UTF8Encoding();
				byte[] regNameData = nameEncoding.GetBytes(normRegName);
				byte[] signatureData = new byte[rawData.Length + regNameData.Length];
				rawData.CopyTo(signatureData, 0);
				regNameData.CopyTo(signatureData, rawData.Length);
				return signatureData;
			}
			return rawData;
		}

		public byte[] GetRawData()
		{
			ulong dataUnit1 = 0;
			dataUnit1 |= (ulong) m_productEdition << ProductEditionShift;
			dataUnit1 |= (ulong) m_expiryDays << ExpiryDaysShift;
			dataUnit1 |= (ulong) m_quantity << QuantityShift;
			dataUnit1 |= (ulong) m_licensePackId << LicensePackShift;

			ushort dataUnit2 = 0;
			// Always writes format version 1, the only version the byte-array constructor accepts.
			dataUnit2 |= 1 << VersionShift;
			dataUnit2 |= (ushort) (((byte) m_flags) << FlagsShift);
			dataUnit2 |= (ushort) (((ushort) m_licenseType) << LicenseTypeShift);

			return new[]
			{
				(byte) (dataUnit1 >> 0),
				(byte) (dataUnit1 >> 8),
				(byte) (dataUnit1 >> 16),
				(byte) (dataUnit1 >> 24),
				(byte) (dataUnit1 >> 32),
				(byte) (dataUnit1 >> 40),
				(byte) (dataUnit1 >> 48),
				(byte) (dataUnit1 >> 56),
				(byte) (dataUnit2 >> 0),
				(byte) (dataUnit2 >> 8)
			};
        }

		#endregion
	}
}
