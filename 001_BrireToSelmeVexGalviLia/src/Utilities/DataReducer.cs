/*
 * Turns the half-open row range xBeg to xEnd of a time history into chart points for one metric
 * index m. Timestamps become OLE Automation dates and values below zero become zero in every point
 * emitted. When the range holds more rows than threshold, the first and last rows are kept, and
 * each bucket in between gives up the row that forms the largest triangle with the previously kept
 * point and the average of the next bucket. Otherwise every row is copied. overRangeThreshold is
 * written to a static field of TimeHistDataPoint, so it is shared by all points until the next
 * call.
 */
#region using Directives
using BrireTo.SelmeVex.GalviLia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
#endregion//using Directives

namespace BrireTo.SelmeVex.GalviLia.Utilities
{
    public class DataReducer
    {
        /// <summary>
        /// m must be a valid index into each row's Metrics, and xEnd must not exceed data.Count,
        /// because rows are read by direct indexing.
        /// </summary>
        public static IList<TimeHistDataPoint> ZipAndDownsampleData(List<TimeHistPointModel> data, int threshold, int m, 
                                                                        int xBeg, int xEnd, double overRangeThreshold)
        {
            IList<TimeHistDataPoint> plotList = null;

            TimeHistDataPoint.overRangeThreshold = overRangeThreshold;
            // Downsampling based on the "Largest Triangle Three Buckets" algorithm
            if (xEnd - xBeg > threshold)
            {
                int diff = xEnd - xBeg;

                
                //Iterators & Indexes
                int i = 0;
                plotList = new List<TimeHistDataPoint>(threshold);


                // This is the bucket width in rows: the two end rows are fixed, so the other diff
                // - 2 rows are split over threshold - 2 buckets. Example: xBeg 0, xEnd 1000 and
                // threshold 100 give every = 998 / 98 ≈ 10.18.
                double every = (diff - 2) / (double)(threshold - 2);

                

                int a_index = xBeg;
                TimeHistDataPoint nextA = new TimeHistDataPoint(0,0);

                double avgX = 0.0, avgY = 0.0, maxArea = 0.0, area = 0.0;

                int maxAIndex = a_index;

                //Always add the first point
                plotList.Add(new TimeHistDataPoint(data[a_index].TimeStamp.ToOADate(),
                                                    Math.Max(0, data[a_index].Metrics[m])));

                //downsampling loop
                for (i = 0; i < threshold - 2; i++)
                {
                    // Calculate point average for next bucket (containing c)
                    avgX = 0;
                    avgY = 0;
                    // The averaged bucket is the one after the bucket being searched. For i = 0 in
                    // the example it spans rows 11 to 20, and on the last pass its end is clamped
                    // to xEnd.
                    int avgRangeStart = (int)(Math.Floor((i + 1) * every) + 1) + xBeg;
                    int avgRangeEnd = (int)(Math.Floor((i + 2) * every) + 1) + xBeg;
                    avgRangeEnd = avgRangeEnd < xEnd ? avgRangeEnd : xEnd;

                    int avgRangeLength = avgRangeEnd - avgRangeStart;

                    for (; avgRangeStart < avgRangeEnd; avgRangeStart++)
                    {
                        avgX += data[avgRangeStart].TimeStamp.ToOADate();
                        avgY += data[avgRangeStart].Metrics[m];
                    }
                    // The averages use the raw metric values; only the emitted points are clamped
                    // to zero.
                    avgX /= avgRangeLength;
                    avgY /= avgRangeLength;

                    // Get the range for this bucket
                    int rangeOffs = (int)Math.Floor((i + 0) * every) + 1 + xBeg;
                    int rangeTo = (int)Math.Floor((i + 1) * every) + 1 + xBeg;

                    // Point a
                    double ax = data[a_index].TimeStamp.ToOADate(); // (left previously adopted point);
                    double ay = data[a_index].Metrics[m];

                    // Starting at -1 lets the first candidate always win, because an area is never
                    // negative.
                    maxArea = area = -1;

                    for (; rangeOffs < rangeTo; rangeOffs++)
                    {
                        // Calculate triangle area over three points
                        area = Math.Abs((ax - avgX) * (data[rangeOffs].Metrics[m] - ay) -
                                  ((ax - data[rangeOffs].TimeStamp.ToOADate()) * (avgY - ay))) * 0.5;
                        if (area > maxArea)
                        {
                            maxArea = area;
                            nextA = new TimeHistDataPoint(data[rangeOffs].TimeStamp.ToOADate(),
                                                            Math.Max(0, data[rangeOffs].Metrics[m]));
                            maxAIndex = rangeOffs;
                        }
                    }
                    plotList.Add(nextA); // Pick this point from the bucket

                    // The chosen row becomes point a for the next bucket, so each pick depends on
                    // the one before it.
                    a_index = maxAIndex; // This a is the next a (chosen b)
                }
                // diff + xBeg - 1 equals xEnd - 1, the last row of the range. The example yields 1
                // + 98 + 1 = 100 points, exactly threshold.
                plotList.Add(new TimeHistDataPoint(data[diff + xBeg - 1].TimeStamp.ToOADate(),
                                                    Math.Max(0, data[diff + xBeg - 1].Metrics[m])));
            }
            else //no reduction needed
            {
                plotList = new List<TimeHistDataPoint>(data.Count);
                for (int i = xBeg; i < xEnd; i++)
                {
                    // This branch passes the DateTime itself to the constructor rather than an OA
                    // date.
                    TimeHistDataPoint dataPoint = new TimeHistDataPoint(data[i].TimeStamp, Math.Max(0, data[i].Metrics[m]));

                    plotList.Add(dataPoint);
                }
            }

            return plotList;
        }

    }
}
