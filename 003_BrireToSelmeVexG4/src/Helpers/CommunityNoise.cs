/*
 * Walks every time-history record once and sorts the chosen metric into day, evening and night
 * buckets by each sample's clock time. Records with a nonzero Action are dropped, and edit bands
 * either exclude samples or add a dB offset. Kept levels are converted from decibels to linear
 * energy and summed per bucket, while bucket sample counts are scaled by the sample period into
 * durations. No averaging is done here; the caller gets raw sums and durations.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using System;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Helpers
{ 
    public static class CommunityNoise
    {
        /// <summary>
        /// calculate CNEL and Ldn metrics
        /// </summary>
        public static Tuple<double, double, double, double, double, Tuple<double, double, double, double, double>> GetCommunityNoise(SlmRecord rec, int metricIdx)
        {
            // The three period starts are seconds after midnight; 25200, 68400 and 79200 would
            // mean 07:00, 19:00 and 22:00.
            double
                day = rec.DayTime,
                evening = rec.EveningTime,
                night = rec.NightTime,
                evpen = rec.EveningPenalty,
                nitpen = rec.NightPenalty;

            int edbIndex = 0;
            double offset = 0;
            double dayAccumSum = 0, evenAccumSum = 0, nightAccumSum = 0, accumCnt = 0;

            // Starting at band 0 means the record must hold at least one edit band, or ElementAt
            // throws.
            BrireTo.SelmeVex.LDCommon.MetaData.EditBandInfo editPair = rec.MetaRec.EditBandBlock.EditBands.ElementAt(edbIndex).Value;
            double sampleCnt = rec.THMngr.NumTHRecords;
            bool noSkipping = true;
            double dayCnt = 0, evenCnt = 0, nightCnt = 0;
            for (int i = 0; i < rec.THMngr.NumTHRecords; i++)
            {
                // Bands advance at most one per sample, so they must be in ascending order; past
                // the last band, edits stop and the offset stays zero.
                if (noSkipping && i > rec.MetaRec.EditBandBlock.EditBands.Values.ElementAt(edbIndex).End)
                {
                    edbIndex++;
                    if (edbIndex <= rec.MetaRec.EditBandBlock.EditBands.Count() - 1)
                        editPair = rec.MetaRec.EditBandBlock.EditBands.Values.ElementAt(edbIndex);
                    else
                    {
                        offset = 0;
                        noSkipping = false;
                    }
                }

                if (rec.THMngr.THRecs[i].Action == 0) //If marked as deleted, ignore...
                {
                    if (noSkipping)
                    {
                        // Inside an Exclude band the sample is dropped; inside any other band its
                        // Offset is added; outside the band the offset is zero.
                        if (i >= editPair.Begin && i <= editPair.End && editPair.Action == LDCommon.Core.EditBandAction.Exclude)
                        {
                            sampleCnt--;
                            continue;
                        }
                        else 
                            offset = i >= editPair.Begin && i <= editPair.End ? editPair.Offset : 0;
                    }

                    double val = rec.THMngr.THRecs[i].THFloatVals[metricIdx] + offset;
                    uint time = rec.THMngr.THRecs[i].TimeStamp;
                    DateTime dt = LDCommon.Core.SlmConstants.Epoch.AddSeconds((double)rec.THMngr.THRecs[i].TimeStamp);
                    DateTime dz = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);

                    DateTime timeOfDay = dz.AddSeconds(day);
                    DateTime timeOfEve = dz.AddSeconds(evening);
                    DateTime timeOfNight = dz.AddSeconds(night);


                    // Day is [day, evening), evening is [evening, night), and everything else is
                    // night, so with the example starts both 05:00 and 23:30 count as night.
                    if (dt >= timeOfDay && dt < timeOfEve)
                    {
                        // dB to energy: 60 dB adds 1e6 and 70 dB adds 1e7.
                        dayAccumSum += Math.Pow(10, val / 10);
                        dayCnt++;
                    }
                    else if (dt >= timeOfEve && dt < timeOfNight)
                    {
                        evenAccumSum += Math.Pow(10, val / 10);
                        evenCnt++;
                    }
                    else
                    {
                        nightAccumSum += Math.Pow(10, val / 10);
                        nightCnt++;
                    }

                    accumCnt++;
                }
                else
                    sampleCnt--;
            }

            double samplePeriod = rec.GetTimeHistorySamplePeriod();

            // Counts become durations in the sample period's units; 3600 day samples at period 1
            // give 3600.
            dayCnt *= samplePeriod;
            evenCnt *= samplePeriod;
            nightCnt *= samplePeriod;


            // The fourth and fifth items are day plus evening and night, and the inner tuple
            // mirrors the outer one with durations.
            return new Tuple<double, double, double, double, double, Tuple<double, double, double, double, double>>(dayAccumSum, evenAccumSum, nightAccumSum, dayAccumSum + evenAccumSum, nightAccumSum, new Tuple<double, double, double, double, double>(dayCnt, evenCnt, nightCnt, (dayCnt + evenCnt), nightCnt));
        }
    }
}
