/*
 * The program's hidden strings. Each member holds its own name as its value.
 */
namespace SOLNOTEC
{
    /// <summary>
    /// Each constant's value is its own name, so Messages.s3 is "s3". Because these are const,
    /// their values are compiled into every place that uses them, and any change needs those
    /// callers rebuilt.
    /// </summary>
    public static class Messages
    {
        public const string s3 = "s3";
        public const string s9 = "s9";
        public const string s354 = "s354";
        public const string s355 = "s355";
        public const string s364 = "s364";
        public const string s365 = "s365";
        public const string s366 = "s366";
        public const string s367 = "s367";
        public const string s368 = "s368";
        public const string s369 = "s369";
        public const string s370 = "s370";
        public const string s371 = "s371";
        public const string s372 = "s372";
        public const string s373 = "s373";
        public const string s374 = "s374";
        public const string s375 = "s375";
        public const string s376 = "s376";
        public const string s377 = "s377";
        public const string s378 = "s378";
        public const string s379 = "s379";
        public const string s380 = "s380";
        public const string s381 = "s381";
        public const string s382 = "s382";
        public const string s383 = "s383";
        public const string s384 = "s384";
        public const string s385 = "s385";
        public const string s386 = "s386";
        public const string s387 = "s387";
        public const string s388 = "s388";
        public const string s389 = "s389";
        public const string s390 = "s390";
        public const string s391 = "s391";
        public const string s392 = "s392";
        public const string s395 = "s395";
        public const string s398 = "s398";
    }
}
