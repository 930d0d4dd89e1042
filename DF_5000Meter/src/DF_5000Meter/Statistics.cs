/*
 * Computes summary statistics over a list of meter readings or plain float values and returns them
 * as an immutable StatisticsObj. Both inputarrdata overloads reset the instance fields, walk the
 * list once to track the sum, max, min and their 1-based positions, then derive averages rounded
 * to two decimals. The MeterReading overload also splits readings into iron and non-iron groups by
 * measurement mode. The float overload leaves those group fields at their reset values. The
 * constructor copies every figure into StatisticsObj, whose read-only properties expose them.
 */
using df5000Analyze;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DF_5000Meter
{
    /// <summary>
    /// Working state lives in instance fields that each inputarrdata call overwrites before use, so
    /// no result carries over between calls, but two overlapping calls on one instance would share
    /// them.
    /// </summary>
    class Statistics
    {
        //最大值
        private Double maxnum;//最大值
        //最大值下标
        private int maxnumindex;

        //最小值
        private Double minnum;

        //最小值下标
        private int minnumindex;

        //均值
        private Double dataAvg;

        //总和
        private Double allSum;

        //数据总数
        private int allcount;

        //铁数量
        private int ironCount;


        //最大值
        private Double ironmaxnum;

        //最小值
        private Double ironminnum;

        //铁总和
        private Double ironSum;

        //铁平均值

        private Double ironAvg;

        // 非铁数据总数
        private int noironCount;

        //非铁最大值

        private Double noironmaxnum;

        //非铁最小值

        private Double noironminnum;

        //非铁总和

        private Double noironSum;

        //非铁平均值

        private Double noironAvg;

        /// <summary>
        /// Null entries and readings whose text holds a minus sign are skipped, yet allcount stays
        /// the full list length, so AllCount can exceed IronCount + NoIronCount, while the averages
        /// divide only by the counted readings.
        /// </summary>
        public StatisticsObj inputarrdata(List<MeterReading> dtobj)
        {
            // The ±100000 sentinels stand in for max and min and are returned as they are, with
            // both indexes at -1, if no reading is counted; if every value exceeds 100000, minnum
            // stays 100000 and minnumindex stays -1.
            maxnum = -100000;
            maxnumindex = -1;
            minnum = 100000;
            minnumindex = -1;
            dataAvg = 0;
            allSum = 0;
            allcount = 0;
            ironCount = 0;
            ironmaxnum = -100000;
            ironminnum = 100000;
            ironSum = 0;
            ironAvg = 0;
            noironCount = 0;
            noironmaxnum = -100000;
            noironminnum = 100000;
            noironSum = 0;
            noironAvg = 0;

            allcount = dtobj.Count;
            for (int i = 0; i < allcount; i++)
            {
                MeterReading data = dtobj[i];
                if (data != null)
                {
                    // The test runs on the raw text before parsing, so "-0.5" is dropped unparsed,
                    // and a hyphen anywhere in the string drops the reading.
                    if(data.dataStr.Contains("-")){//负值不计入
                        continue;
                    }
                    // double.Parse follows the current culture and throws on text it cannot read,
                    // which aborts the whole call.
                    Double nowdata = double.Parse(data.dataStr);
                    // Millimetre readings are multiplied by 1000 so that all values share one
                    // scale, e.g. 0.125 mm counts as 125; any other Unit text is used unscaled.
                    if (data.Unit == "mm") nowdata *= 1000;
                    allSum += nowdata;

                    // Strict comparisons keep the first position on ties, and i + 1 is a 1-based
                    // position in the full list that also counts skipped entries, so [null, 5]
                    // gives maxnumindex 2.
                    if (nowdata > maxnum)
                    {
                        maxnum = nowdata;
                        maxnumindex = i + 1;
                    }
                    if (nowdata < minnum)
                    {
                        minnum = nowdata;
                        minnumindex = i + 1;
                    }

                    // Only the exact strings "铁" or "Iron" count as iron; every other mode value
                    // falls into the non-iron group.
                    if (data.MeasurementMode == "铁"||data.MeasurementMode=="Iron")
                    {
                        ironCount++;
                        ironSum += nowdata;

                        if (nowdata > ironmaxnum)
                        {
                            ironmaxnum = nowdata;
                        }
                        if (nowdata < ironminnum)
                        {
                            ironminnum = nowdata;
                        }
                    }
                    else
                    {
                        noironCount++;
                        noironSum += nowdata;
                        if (nowdata > noironmaxnum)
                        {
                            noironmaxnum = nowdata;
                        }

                        if (nowdata < noironminnum)
                        {
                            noironminnum = nowdata;
                        }
                    }
                }
            }

            // Average of the readings summed, rounded to two decimals by text round-trip, e.g.
            // 1000 / 3 = 333.333… becomes 333.33; none summed gives NaN, which may not parse back.
            dataAvg = double.Parse((allSum / (ironCount + noironCount)).ToString("F2"));
            // With no iron readings this is 0 / 0, the same NaN case as the overall average, and
            // likewise for the non-iron average below.
            ironAvg = double.Parse((ironSum / ironCount).ToString("F2"));
            noironAvg = double.Parse(( noironSum / noironCount).ToString("F2"));

            return new StatisticsObj(maxnum,  maxnumindex,  minnum,  minnumindex,  dataAvg,  allSum,
                 allcount,  ironCount,  ironmaxnum,  ironminnum,  ironSum,  ironAvg,  noironCount,  noironmaxnum,  noironminnum,  noironSum,  noironAvg);
        }

        /// <summary>
        /// Every float is counted, with no sign filter, no unit scaling and no iron split, so the
        /// group results keep their reset values: counts and sums 0, extremes at the sentinels.
        /// </summary>
        public StatisticsObj inputarrdata(List<float> dtobj)
        {
            maxnum = -100000;
            maxnumindex = -1;
            minnum = 100000;
            minnumindex = -1;
            dataAvg = 0;
            allSum = 0;
            allcount = 0;
            ironCount = 0;
            ironmaxnum = -100000;
            ironminnum = 100000;
            ironSum = 0;
            ironAvg = 0;
            noironCount = 0;
            noironmaxnum = -100000;
            noironminnum = 100000;
            noironSum = 0;
            noironAvg = 0;

            allcount = dtobj.Count;
            for (int i = 0; i < allcount; i++)
            {
                // The float widens to double exactly, so the sum carries the float's binary value,
                // e.g. 0.1f adds as about 0.1000000015.
                Double data = dtobj[i];
             
                    allSum += data ;

                    if (data > maxnum)
                    {
                        maxnum = data;
                        maxnumindex = i + 1;
                    }
                    if (data< minnum)
                    {
                        minnum = data;
                        minnumindex = i + 1;
                    }                
            }

            // Divides by allcount because nothing is skipped here, e.g. [2, 4, 7] sums to 13 and
            // 4.333… is stored as 4.33; an empty list gives 0 / 0.
            dataAvg = double.Parse((allSum / allcount).ToString("F2"));


            return new StatisticsObj(maxnum, maxnumindex, minnum, minnumindex, dataAvg, allSum,
                 allcount, ironCount, ironmaxnum, ironminnum, ironSum, ironAvg, noironCount, noironmaxnum, noironminnum, noironSum, noironAvg);
        }
    }

    /// <summary>
    /// Immutable result snapshot: the constructor sets each figure once and the properties only
    /// read them.
    /// </summary>
    class StatisticsObj
    {

        //最大值
        private Double maxnum;//最大值
        //最大值下标
        private int maxnumindex;

        //最小值
        private Double minnum;

        //最小值下标
        private int minnumindex;

        //均值
        private Double dataAvg;

        //总和
        private Double allSum;

        //数据总数
        private int allcount;

        //铁数量
        private int ironCount;


        //最大值
        private Double ironmaxnum;

        //最小值
        private Double ironminnum;

        //铁总和
        private Double ironSum;

        //铁平均值

        private Double ironAvg;

        // 非铁数据总数
        private int noironCount;

        //非铁最大值

        private Double noironmaxnum;

        //非铁最小值

        private Double noironminnum;

        //非铁总和

        private Double noironSum;

        //非铁平均值

        private Double noironAvg;

        /// <summary>
        /// Parameters are positional and many share a type, so callers must keep exactly this
        /// order, since swapping two doubles still compiles.
        /// </summary>
        public StatisticsObj(double maxnum, int maxnumindex, double minnum, int minnumindex, double dataAvg, double allSum, int allcount, int ironCount, double ironmaxnum, double ironminnum, double ironSum, double ironAvg, int noironCount, double noironmaxnum, double noironminnum, double noironSum, double noironAvg)
        {
            this.maxnum = maxnum;
            this.maxnumindex = maxnumindex;
            this.minnum = minnum;
            this.minnumindex = minnumindex;
            this.dataAvg = dataAvg;
            this.allSum = allSum;
            this.allcount = allcount;
            this.ironCount = ironCount;
            this.ironmaxnum = ironmaxnum;
            this.ironminnum = ironminnum;
            this.ironSum = ironSum;
            this.ironAvg = ironAvg;
            this.noironCount = noironCount;
            this.noironmaxnum = noironmaxnum;
            this.noironminnum = noironminnum;
            this.noironSum = noironSum;
            this.noironAvg = noironAvg;
        }

        public Double AllMaxNum { get { return maxnum; } }
        public Double AllMinNum { get { return minnum; } }
        public int AllCount { get { return allcount; } }
        public double AllSum { get { return allSum; } }
        public double AllAvg { get { return dataAvg; } }

        /// <summary>
        /// Indexes are 1-based positions in the input list, or -1 when no value replaced the
        /// sentinel.
        /// </summary>
        public int AllMaxNumIndex { get { return maxnumindex; } }
        public int AllMinNumIndex { get { return minnumindex; } }

        /// <summary>
        /// Group extremes stay at -100000 and 100000 when their group is empty, so check IronCount
        /// or NoIronCount before showing them.
        /// </summary>
        public Double IronMaxNum { get { return ironmaxnum; } }

        public Double IronMinNum { get { return ironminnum; } }

        public int IronCount { get { return ironCount; } }

        public Double IronSum { get { return ironSum; } }

        public Double IronAvg { get { return ironAvg; } }

        public Double NoIronMaxNum { get { return noironmaxnum; } }

        public Double NoIronMinNum { get { return noironminnum; } }

        public int NoIronCount { get { return noironCount; } }

        public Double NoIronSum { get { return noironSum; } }

        public Double NoIronAvg { get { return noironAvg; } }

    }
}
