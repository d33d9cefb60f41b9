/*
 * Holds the saved licensing state (evaluation or registered state, usage-day counting, expiry
 * dates and activation details) and converts it to and from a byte array. Write and the byte-array
 * constructor handle the same fields in the same order, so a new field must be added to both at
 * the same position. Update is the recurring check: for evaluation states it restarts the
 * evaluation on a newer product version or counts a new day of use, and for registered states it
 * sets the unsaved expiry flags from the product release date. ResetEvaluation, RemoveRegistration
 * and ExpireRegistration return the state to evaluation and clear the registration details.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.IO;

#endregion

namespace GaltaVan.Licensing
{
	internal class RegistrationStatus
	{
		#region Fields

		/// <summary>
		/// Holds the last counted day of use as whole UTC days since RegistrationData.BaseTime.
		/// Comparing it with today's index makes each day count once, however often Update runs.
		/// </summary>
		private int m_lastUsageDay;

		#endregion

		#region Constructors

		/// <summary>
		/// EvaluationVersion starts as null here, so ResetEvaluation takes its full-reset branch.
		/// </summary>
		public RegistrationStatus(ProductLicenseInfo evaluationInfo)
		{
			ResetEvaluation(evaluationInfo);
		}

		/// <summary>
		/// Reads the layout that Write produces. A zero file time stands for a null date, and only
		/// the major and minor parts of EvaluationVersion are stored.
		/// </summary>
		public RegistrationStatus(byte[] data)
		{
			using (var reader = new BinaryReader(new MemoryStream(data)))
			{
				State = (RegistrationState) reader.ReadInt32();
				RegistrationName = reader.ReadString();
				RegistrationKey = reader.ReadString();
				UsageDaysLeft = reader.ReadInt32();
				var expirationFileTimeUtc = reader.ReadInt64();
				if (expirationFileTimeUtc != 0)
					ExpirationDate = DateTime.FromFileTimeUtc(expirationFileTimeUtc);
				var evalFileTimeUtc = reader.ReadInt64();
				if (evalFileTimeUtc != 0)
					EvaluationExpirationDate = DateTime.FromFileTimeUtc(evalFileTimeUtc);
				var lastLicenseServiceUpdateFileTimeUtc = reader.ReadInt64();
				if (lastLicenseServiceUpdateFileTimeUtc != 0)
					LastLicenseServiceUpdate = DateTime.FromFileTimeUtc(lastLicenseServiceUpdateFileTimeUtc);
				m_lastUsageDay = reader.ReadInt32();
				int evalVersionMajor = reader.ReadInt32();
				int evalVersionMinor = reader.ReadInt32();
				this.EvaluationVersion = new Version(evalVersionMajor, evalVersionMinor);
				this.EvaluationType = (EvaluationType) reader.ReadInt32();

				this.ActivationState = (ActivationState) reader.ReadInt32();
				this.ActivationUserId = reader.ReadInt32();
				this.ActivationName = reader.ReadString();
				this.ActivationEmail = reader.ReadString();

				this.Quantity = reader.ReadInt32();

				var flagsAndSuppressionState = reader.ReadInt32();
				this.RegFlags = (RegistrationFlags) ((byte) (flagsAndSuppressionState & 0xFF));
				// The two masks combine to 0x80000000, so only bit 31 sets the suppression flag
				// and bits 8–30 are ignored.
				if ((flagsAndSuppressionState & unchecked((int) 0xFFFFFF00) & unchecked((int) 0x80000000)) != 0)
				{
					this.SuppressSubscriptionExpiryMessage = true;
				}

				this.LicenseType = (LicenseType) (short) reader.ReadInt32();
			}
		}

		#endregion

		#region Public Properties

		public EvaluationType EvaluationType { get; set; }

		public RegistrationState State { get; set; }

		public ActivationState ActivationState { get; set; }

		public string RegistrationName { get; set; }

		public string RegistrationKey { get; set; }

		public string ActivationName { get; set; }

		public string ActivationEmail { get; set; }

		public int ActivationUserId { get; set; }

		public int Quantity { get; set; }

		public LicenseType LicenseType { get; set; }

		public RegistrationFlags RegFlags { get; set; }

		/// <summary>
		/// RegistrationExpired, SubscriptionExpired and RegistrationRevoked are not serialized.
		/// After loading they are false, and Update sets the first two again.
		/// </summary>
		public bool RegistrationExpired { get; set; }

		public bool SubscriptionExpired { get; set; }

		public bool RegistrationRevoked { get; set; }

		public int UsageDaysLeft { get; set; }

		public DateTime? ExpirationDate { get; set; }

		public bool SuppressSubscriptionExpiryMessage { get; set; }

		public DateTime? EvaluationExpirationDate { get; set; }

		public DateTime? LastLicenseServiceUpdate { get; set; }

		public Version EvaluationVersion { get; private set; }

		#endregion

		#region Public Methods

		public byte[] GetRawData()
		{
			// The writer is disposed before ToArray so that its data reach the stream;
			// MemoryStream.ToArray still works on a closed stream.
			using (var memoryStream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(memoryStream))
				{
					Write(writer);
				}
				memoryStream.Flush();
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Returns true when it changed fields that Write saves. The registered branch returns
		/// false because it only sets unsaved flags.
		/// </summary>
		public bool Update(ProductLicenseInfo evaluationInfo)
		{
			DateTime currTime = DateTime.UtcNow;
			switch (State)
			{
				case RegistrationState.EvaluatingEnterprise:
				case RegistrationState.EvaluatingStandard:
				case RegistrationState.EvaluatingProfessional:
				case RegistrationState.EvaluationExpired:
					if (evaluationInfo.CurrentVersion > EvaluationVersion)
					{
						ResetEvaluation(evaluationInfo);
						return true;
					}

					if (State != RegistrationState.EvaluationExpired)
					{
						if (this.EvaluationType == EvaluationType.ExpirationDate)
						{
							// A date-based evaluation expires when its date is missing or already
							// past. Otherwise control reaches break and the method returns false.
							if (!EvaluationExpirationDate.HasValue || currTime > EvaluationExpirationDate)
							{
								State = RegistrationState.EvaluationExpired;
								return true;
							}
						}
						else
						{
							bool changed = false;
							// Counts days of use, not calendar days. With UsageDaysLeft 7 and
							// m_lastUsageDay 7600, a call on day 7601 leaves 6 and later calls
							// that day change nothing. A next use on day 7610 leaves 5.
							int currDayOfUse = (int) Math.Floor((currTime - RegistrationData.BaseTime).TotalDays);
							if (m_lastUsageDay != currDayOfUse)
							{
								m_lastUsageDay = currDayOfUse;
								UsageDaysLeft--;
								changed = true;
							}
							if ((UsageDaysLeft <= 0) && (State != RegistrationState.EvaluationExpired))
							{
								State = RegistrationState.EvaluationExpired;
								changed = true;
							}
							return changed;
						}
					}
					break;
				case RegistrationState.RegisteredEnterprise:
				case RegistrationState.RegisteredStandard:
				case RegistrationState.RegisteredProfessional:
					RegistrationExpired = false;
					SubscriptionExpired = false;
					// A license whose expiry is before this build's ReleaseDate does not cover the
					// build and sets RegistrationExpired. A later expiry that has already passed
					// only sets SubscriptionExpired.
					if (!ExpirationDate.HasValue || ExpirationDate.Value < evaluationInfo.ReleaseDate)
						RegistrationExpired = true;
					else if (ExpirationDate.Value < currTime)
						SubscriptionExpired = true;
					break;
				default:
					// An unknown state is forced to EvaluationExpired and reported as a change.
					Debug.Fail("Should not be reached");
					State = RegistrationState.EvaluationExpired;
					return true;
			}
			return false;
		}

		#endregion

		#region Internal Methods

		internal void ResetEvaluation(ProductLicenseInfo evaluationInfo)
		{
			// With no evaluation yet or a newer product version, the evaluation starts again with
			// the default day count and today is marked as already counted.
			if (EvaluationVersion == null || evaluationInfo.CurrentVersion > EvaluationVersion)
			{
				State = evaluationInfo.InitialState;
				this.EvaluationType = EvaluationType.UsageDays;
				UsageDaysLeft = evaluationInfo.DefaultEvaluationUsageDays;
				EvaluationVersion = evaluationInfo.CurrentVersion;
				UsageDaysLeft = evaluationInfo.DefaultEvaluationUsageDays;
				m_lastUsageDay = (int) Math.Floor((DateTime.UtcNow - RegistrationData.BaseTime).TotalDays);
			}
			else if (UsageDaysLeft > 0 && this.EvaluationType == EvaluationType.UsageDays)
			{
				// Same or older version with days left: the initial state is restored and today is
				// charged if it differs from the last counted day.
				State = evaluationInfo.InitialState;
				EvaluationVersion = evaluationInfo.CurrentVersion;
				int currDayOfUse = (int) Math.Floor((DateTime.UtcNow - RegistrationData.BaseTime).TotalDays);
				if (currDayOfUse != m_lastUsageDay)
				{
					UsageDaysLeft--;
					if (UsageDaysLeft <= 0)
						State = RegistrationState.EvaluationExpired;
				}
			}
			else
			{
				// A used-up day-limited evaluation, or an expiry-date evaluation, gets no new
				// evaluation.
				State = RegistrationState.EvaluationExpired;
            }
			// Every branch ends by clearing registration and activation details, leaving strings
			// empty rather than null, as Write needs.
			ExpirationDate = null;
			EvaluationExpirationDate = null;
			LastLicenseServiceUpdate = null;
			RegistrationName = "";
			RegistrationKey = "";
			ActivationState = ActivationState.NotActivated;
			ActivationName = "";
			ActivationEmail = "";
		}

		internal void RemoveRegistration(ProductLicenseInfo evaluationInfo)
		{
			// Acts only on a valid registration. Update then applies the evaluation rules to the
			// restored initial state, which may restart the evaluation or count today.
			if (IsRegistered)
			{
				State = evaluationInfo.InitialState;
				RegistrationName = "";
				RegistrationKey = "";
				ActivationState = ActivationState.NotActivated;
				ActivationName = "";
				ActivationEmail = "";
				Update(evaluationInfo);
			}
		}

	    internal void ExpireRegistration()
	    {
            // Unlike ResetEvaluation, this leaves usage days, evaluation version and
            // EvaluationExpirationDate unchanged.
            State = RegistrationState.EvaluationExpired;
            ExpirationDate = null;
            LastLicenseServiceUpdate = null;
            RegistrationName = "";
            RegistrationKey = "";
            ActivationState = ActivationState.NotActivated;
            ActivationName = "";
            ActivationEmail = "";
	    }

		#endregion

		#region Private Methods

		/// <summary>
		/// The field order must match the byte-array constructor exactly. String properties must be
		/// non-null, because BinaryWriter.Write(string) throws on null.
		/// </summary>
		private void Write(BinaryWriter writer)
		{
			writer.Write((int) State);
			writer.Write(RegistrationName);
			writer.Write(RegistrationKey);
			writer.Write(UsageDaysLeft);
			// A null date is written as file time 0, which the reader maps back to null.
			writer.Write(ExpirationDate.HasValue ? ExpirationDate.Value.ToFileTimeUtc() : 0);
			writer.Write(EvaluationExpirationDate.HasValue ? EvaluationExpirationDate.Value.ToFileTimeUtc() : 0);
			writer.Write(LastLicenseServiceUpdate.HasValue ? LastLicenseServiceUpdate.Value.ToFileTimeUtc() : 0);
			writer.Write(m_lastUsageDay);
			writer.Write(EvaluationVersion.Major);
			writer.Write(EvaluationVersion.Minor);
			writer.Write((int) this.EvaluationType);

			writer.Write((int) this.ActivationState);
			writer.Write(ActivationUserId);
			writer.Write(ActivationName);
			writer.Write(ActivationEmail);

			writer.Write(Quantity);
			// The flags take the low byte and the suppression flag takes bit 31.
			int flagsAndSuppressionState = (byte) RegFlags;
			if (SuppressSubscriptionExpiryMessage)
				flagsAndSuppressionState |= unchecked((int) 0x80000000);
			writer.Write(flagsAndSuppressionState);
			writer.Write((int) this.LicenseType);

		}

		#endregion

		#region Public Properties

		public bool IsRegistered
		{
			get
			{
				// SubscriptionExpired does not affect this result; only RegistrationExpired and
				// RegistrationRevoked do.
				return (!RegistrationExpired && !RegistrationRevoked
				        && (State == RegistrationState.RegisteredEnterprise
				            || State == RegistrationState.RegisteredProfessional
				            || State == RegistrationState.RegisteredStandard));
			}
		}

		public bool IsEvaluating
		{
			get
			{
				// EvaluationExpired does not count as evaluating.
				return (State == RegistrationState.EvaluatingEnterprise
				        || State == RegistrationState.EvaluatingProfessional
				        || State == RegistrationState.EvaluatingStandard);
			}
		}

		#endregion
	}
}
