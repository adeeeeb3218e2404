using System;
using System.Collections.Generic;

using BrireTo.SelmeVex.LDCommon.Utilities;


namespace BrireTo.SelmeVex.GalviLia.Models
{
    // TimeHistDataPoint definition
    //     Basically a chart plot point
    // Would really rather use a List of DataPoint objects
    // but this is a problem becuase the y value is not settable
    // after creation, and we need to change it over time
 
    public class TimeHistDataPoint
    {
        /// <summary>
        /// Both X forms are filled only by the constructors. Changing one afterwards does not
        /// update the other.
        /// </summary>
        public double xVal;
        public DateTime xDateTime { get; set; }
        public double yVal { get; set; }

        /// <summary>
        /// Static and shared by all points, and read only at construction. Until it is set it is 0,
        /// so any positive y becomes NaN.
        /// </summary>
        public static double overRangeThreshold { get; set; }
  


        // Constructors

        public TimeHistDataPoint(double x, double y)
        {
            this.xDateTime = DateTime.FromOADate(x);
            this.xVal = x;
            this.yVal = CheckOverRange(y);
        }


        public TimeHistDataPoint(DateTime x, double y)
        {
            this.xDateTime = x;
            this.xVal = x.ToOADate();
            this.yVal = CheckOverRange(y);
        }



        // Check if the value is over the defined threshold
        //      and if so, return double.Nan which will cause a
        //      break in the line in the chart

        private double CheckOverRange( double val )
        {
            // A value equal to the threshold is kept. A NaN input fails the comparison and stays
            // NaN.
            if ( val > overRangeThreshold )
                return double.NaN;
            else
                return val;
        }


    }  // End of TimeHistDataPoint
    


    /// <summary>
    /// Time history point for scatter plot
    /// </summary>
    public class TimeHistPointModel
    {
        public TimeHistPointModel(int numMetrics)
        {
            // Length is fixed at numMetrics, and every entry starts at 0.
            Metrics = new double[numMetrics];
        }

        public DateTime TimeStamp { get; set; }

        public double[] Metrics { get; set; }
    }
}
