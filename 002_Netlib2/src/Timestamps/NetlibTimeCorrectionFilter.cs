using System;
using System.Collections.Generic;
using System.Linq;

namespace Netlib2.Timestamps
{
    /// <summary>
    /// Smooths the clock-rate factors that NetlibMasterTime measures: the correction is the mean of
    /// the latest factors, 1.0 before any.
    /// </summary>
    public class NetlibTimeCorrectionFilter
    {
        private const Int32 FactorsKept = 10;

        private readonly Queue<Double> _factors = new Queue<Double>();

        public void AddCorrection(Double factor)
        {
            _factors.Enqueue(factor);
            if (_factors.Count > FactorsKept)
            {
                _factors.Dequeue();
            }
        }

        public Double GetCorrection()
        {
            return _factors.Count == 0 ? 1.0 : _factors.Average();
        }
    }
}
