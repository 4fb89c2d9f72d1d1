using System;

namespace CyreZo
{
    /// <summary>
    /// Key sizes; each value is the size in bits
    /// </summary>
    public enum SizeOfKey
    {
        Fourty = 40,
        SixtyFour = 64,
        OneTwentyEight = 128,
        OneNinetyTwo = 192,
        TwoFiftySix = 256,
        ThreeEightyFour = 384,
        FiveHundredTwelve = 512,
        OneThousandTwentyFour = 1024,
        TwoThousandFourtyEight = 2048,
        FourThousandNinetySix = 4096,
        EightThousandOneNinetyTwo = 8192,
        SixteenThousandThreeEightyFour = 16384
    }
}
