/*
 * Finds or creates the receiver set for a combination of mastoid, coupler and microphone ids
 * during an import. Each lookup searches the entities already tracked by the context (Local) first
 * and only then queries the database, so rows added earlier in the same unit of work but not yet
 * saved are still found. An exact match on the given ids is tried first. Failing that, for three
 * of the id shapes, a row missing one of the ids is adopted and completed. Failing that, a new row
 * is added to the context; nothing here saves it.
 */
using BrireTo.Modules.VelbeLix.DataAccess;
using System;
using System.Linq;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        /// <summary>
        /// The result is never null: when every search fails, or the ids form no recognised shape,
        /// a new row is created. For example, mastId 5, coupId null and micId 7 fit no branch, so
        /// keyParam stays Invalid, no lookups run, and each call adds a new row (5, null, 7).
        /// </summary>
        private DataAccess.ReceiverSet AddReceiverSet(AudCalContext db, long? mastId, long? coupId, long? micId)
        {
            DataAccess.ReceiverSet output = null;
            Mastoid mast = null;
            Coupler coup = null;
            Microphone mic = null;

            // Stays Invalid for any shape not handled below, such as all ids null or a mastoid
            // without a coupler; that skips both the searches and the fallback.
            ReceiverSetKey keyParam = ReceiverSetKey.Invalid;
            if (mastId != null && coupId != null && micId != null)
            {
                keyParam = ReceiverSetKey.MastCoupMic;
                // Tracked entities are checked before querying, so one added earlier in this
                // import is reused even if it has not been saved.
                mast = db.Mastoids.Local.FirstOrDefault(x => x.Id == mastId);
                if (mast == null)
                    mast = db.Mastoids.FirstOrDefault(x => x.Id == mastId);
                coup = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId);
                if (coup == null)
                    coup = db.Couplers.FirstOrDefault(x => x.Id == coupId);
                mic = db.Microphones.Local.FirstOrDefault(x => x.Id == micId);
                if (mic == null)
                    mic = db.Microphones.FirstOrDefault(x => x.Id == micId);
                // All three ids must be equal here, whereas the shorter shapes below match on
                // fewer columns.
                output = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && x.MicrophoneId == micId);
                if (output == null)
                    output = db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && x.MicrophoneId == micId);
            }
            else if (mastId != null && coupId != null && micId == null)
            {
                keyParam = ReceiverSetKey.MastCoup;
                mast = db.Mastoids.Local.FirstOrDefault(x => x.Id == mastId);
                if (mast == null)
                    mast = db.Mastoids.FirstOrDefault(x => x.Id == mastId);
                coup = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId);
                if (coup == null)
                    coup = db.Couplers.FirstOrDefault(x => x.Id == coupId);
                // The microphone column is not tested, so any row with this mastoid and coupler
                // matches, whether or not it has a microphone.
                output = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId);
                if (output == null)
                    output = db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId);
            }
            else if (mastId == null && coupId != null && micId != null)
            {
                keyParam = ReceiverSetKey.CoupMic;
                coup = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId);
                if (coup == null)
                    coup = db.Couplers.FirstOrDefault(x => x.Id == coupId);
                mic = db.Microphones.Local.FirstOrDefault(x => x.Id == micId);
                if (mic == null)
                    mic = db.Microphones.FirstOrDefault(x => x.Id == micId);
                output = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId && x.MicrophoneId == micId);
                if (output == null)
                    output = db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId && x.MicrophoneId == micId);
            }
            else if (mastId == null && coupId != null && micId == null)
            {
                // Matches any row with this coupler, whatever its mastoid and microphone are.
                keyParam = ReceiverSetKey.CoupOnly;
                coup = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId);
                if (coup == null)
                    coup = db.Couplers.FirstOrDefault(x => x.Id == coupId);
                output = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId);
                if (output == null)
                    output = db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId);
            }
            else if (mastId == null && coupId == null && micId != null)
            {
                // Matches any row with this microphone, whatever its mastoid and coupler are.
                keyParam = ReceiverSetKey.MicOnly;
                mic = db.Microphones.Local.FirstOrDefault(x => x.Id == micId);
                if (mic == null)
                    mic = db.Microphones.FirstOrDefault(x => x.Id == micId);
                output = db.ReceiverSets.Local.FirstOrDefault(x => x.MicrophoneId == micId);
                if (output == null)
                    output = db.ReceiverSets.FirstOrDefault(x => x.MicrophoneId == micId);
            }

            // Runs only when no exact match was found. It looks for a row where the missing id is
            // stored as null or 0 and fills that id in.
            if (output == null)
            {
                switch (keyParam)
                {
                    case ReceiverSetKey.MastCoupMic:
                        // Example: ids (5, 3, 7) with no exact row. A stored row (5, 3, null) is
                        // taken, and its microphone becomes 7 if microphone 7 was found.
                        output = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));
                        if (output == null)
                            output = db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));
                        if (output != null)
                        {
                            // If microphone micId was not found, mic is null and the row is
                            // returned unchanged, still without a microphone.
                            if (mic != null && mic.Id == micId)
                            {
                                // parameter has overwrite priority
                                output.Microphone = mic;
                                output.MicrophoneId = mic.Id;
                            }
                        }
                        else
                        {
                            // Second try for the full shape: a row with the coupler and microphone
                            // but no mastoid.
                            output = db.ReceiverSets.Local.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId && x.MicrophoneId == micId);
                            if (output == null)
                                output = db.ReceiverSets.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId && x.MicrophoneId == micId);
                            if (output != null && mast != null && mast.Id == mastId)
                            {
                                // parameter has overwrite priority
                                output.Mastoid = mast;
                                output.MastoidId = mast.Id;
                            }
                        }
                        break;
                    case ReceiverSetKey.MastCoup:
                        // Like the exact search for this shape, the microphone column is ignored,
                        // so a row (null, coupId, anything) can be adopted.
                        output = db.ReceiverSets.Local.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId);
                        if (output == null)
                            output = db.ReceiverSets.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId);
                        if (output != null && mast != null && mast.Id == mastId)
                        {
                            // parameter has overwrite priority
                            output.Mastoid = mast;
                            output.MastoidId = mast.Id;
                        }
                        break;
                    case ReceiverSetKey.CoupMic:
                        output = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));
                        if (output == null)
                            output = db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));
                        if (output != null && mic != null && mic.Id == micId)
                        {
                            // parameter has overwrite priority
                            output.Microphone = mic;
                            output.MicrophoneId = mic.Id;
                        }
                        break;
                    // CoupOnly, MicOnly and Invalid have no fallback and go straight to creation.
                    default:
                        break;
                }
            }

            if (output == null)
            {
                // CreatedOn and LastModified start with the same timestamp.
                long now = GetUnixTimestamp();
                // An id can be set while its navigation property stays null. For example, if
                // mastoid 5 was not found, the row gets MastoidId 5 and Mastoid null.
                output = new DataAccess.ReceiverSet()
                {
                    Id = GetNewId(KeyToken),
                    Mastoid = mast,
                    MastoidId = mastId,
                    Coupler = coup,
                    CouplerId = coupId,
                    Microphone = mic,
                    MicrophoneId = micId,
                    CreatedOn = now,
                    LastModified = now
                };
                // Adding the row to the context puts it in ReceiverSets.Local, so a later call in
                // the same run with the same ids finds it instead of creating a duplicate.
                db.ReceiverSets.Add(output);
            }

            return output;
        }
    }
}
