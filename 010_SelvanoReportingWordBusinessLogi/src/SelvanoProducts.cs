/*
 * Product flags; Portal's value 3 sets both the ProcessGuide and ScoreCard bits.
 */
using System;

namespace Selvano.Reporting.Word.BusinessLogic
{
    [Flags]
    public enum SelvanoProducts
    {
        None = 0,

        ProcessGuide = 1,

        ScoreCard = 2,

        Portal = 3
    }
}
