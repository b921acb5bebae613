/*
 * SQL CLR scalar functions and a user-defined type. QSMatch scores how well an abbreviation fits a
 * candidate string: it first checks that the letters occur in order and then hands the strings to
 * the recursive getScore. HeadTailMerge joins two strings and overlaps the tail with a
 * word-aligned suffix of the head. IDValuePair carries an id and a value, serialized as a long
 * followed by a double.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using Microsoft.SqlServer.Server;

public class UserDefinedFunctions
{
    [SqlFunction]
    public static IDValuePair MakeIDValuePair(SqlInt64 id, SqlDouble value)
    {
        return new IDValuePair { id = id, value = value };
    }

    /// <summary>
    /// Returns 0 for NULL input or when the abbreviation's letters do not occur in the candidate in
    /// order, ignoring case; "ABC" against "AXBXC" passes this check.
    /// </summary>
    [SqlFunction]
    public static SqlDouble QSMatch(SqlString candidateString, SqlString abbreviationString)
    {
        if (candidateString.IsNull || abbreviationString.IsNull)
            return 0;

        // Preprocess for case-sensitivity..
        string candidate = candidateString.ToString().ToUpper();
        string abbreviation = abbreviationString.ToString().ToUpper();

        // Pick out a substring from the top of candidate that matches the abbreviation..
        int i = 0, c = 0;
        // c walks the candidate while i advances only on a match; reaching the end of the
        // candidate first means some letter is missing.
        while (i < abbreviation.Length)
        {
            if (c == candidate.Length)
                return 0;
            if (candidate[c] == abbreviation[i])
                i++;
            c++;
        }

        return getScore(candidate, abbreviation);
    }

    /// <summary>
    /// Tries the longest abbreviation prefix found contiguously in candidate first, scores the rest
    /// of the abbreviation against the text after that match, and returns the first split whose
    /// remainder scores above 0.
    /// </summary>
    private static double getScore(string candidate, string abbreviation)
    {
        // An exhausted abbreviation scores MIN_SCORE, which keeps the last recursive step
        // positive.
        if (abbreviation.Length == 0)
        {
            return MIN_SCORE;
        }

        if (abbreviation.Length > candidate.Length)
        {
            return 0.0;
        }

        for (int i = abbreviation.Length; i > 0; i--)
        {
            string sub_abbreviation = abbreviation.Substring(0, i);
            int index = candidate.IndexOf(sub_abbreviation);

            if (index < 0)
            {
                continue;
            }

            string next_string = candidate.Substring(index + sub_abbreviation.Length);
            string next_abbreviation = null;

            if (i >= abbreviation.Length)
            {
                next_abbreviation = "";
            }
            else
            {
                next_abbreviation = abbreviation.Substring(i);
            }

            double remaining_score = getScore(next_string, next_abbreviation);

            if (remaining_score > 0)
            {
                // Characters up to the end of the match count as covered: "AB" in "AB" gives 2/2 =
                // 1.0; in "XAB" the match is at 1, so (3 - 1)/3 ≈ 0.67; in "X AB" it follows a
                // space, so X costs only 0.15 and (4 - 0.15)/4 ≈ 0.96.
                double score = candidate.Length - next_string.Length;

                if (index != 0)
                {
                    char c = candidate[index];
                    char c1 = candidate[index - 1];
                    // word separation is done only on space or tab for version validation
                    if (c1 == ' ' || c1 == '\t')
                    {
                        // Each earlier character costs the word penalty if it is a space or tab
                        // and the smaller non-word penalty otherwise.
                        for (int j = index - 2; j >= 0; j--)
                        {
                            c1 = candidate[j];
                            score -= (c1 == ' ' || c1 == '\t') ? UNMATCHED_LEADING_WORD_PENALTY :
                                UNMATCHED_LEADING_NONWORD_PENALTY; // preferencing prepended word seps
                        }
                    }
                    else
                    {
                        score -= index; // penalize matches where they're not the first thing in the string
                    }
                }

                // The remainder's score is weighted by the length of text left after the match
                // before the total is divided by the candidate length.
                score += remaining_score * next_string.Length;
                score /= candidate.Length;
                return score;
            }
        }

        return 0.0;
    }

    //weights for ranking algorithm

    private const double UNMATCHED_LEADING_WORD_PENALTY = 1.0;
    private const double UNMATCHED_LEADING_NONWORD_PENALTY = 0.15;
    private const double MIN_SCORE = 0.9;

    /// <summary>
    /// Trims and uppercases both parts; for head "A B C" and tail "B C D" the whole head is no
    /// prefix of the tail, but the suffix after the first space, "B C", is, so idx = 1 and the
    /// result is "A B C D".
    /// </summary>
    [SqlFunction]
    public static SqlString HeadTailMerge(SqlString head, SqlString tail)
    {
        // We cannot control when null is passed to this 
        // function, so all of this gymnastics is necessary..
        if (head.IsNull && tail.IsNull) {
            return new SqlString("");
        }
        else if (head.IsNull)
        {
            return tail.Value.Trim().ToUpper();
        }
        else if (tail.IsNull)
        {
            return head.Value.Trim().ToUpper();
        }

        string headUpper = head.ToString().Trim().ToUpper();
        string tailUpper = tail.ToString().Trim().ToUpper();

        if (headUpper.Length == 0)
            return new SqlString(tailUpper);

        if (tailUpper.Length == 0)
            return new SqlString(headUpper);

        // Get head-tail overlap position
        string acceptableRangeChar = headUpper;
        int idx = 0;
        // IndexOf starts at idx + 1, so each pass tries the suffix after the next space; if tail
        // starts with all of head, idx stays 0 and tail alone is returned.
        while (!tailUpper.StartsWith(acceptableRangeChar) && (idx = headUpper.IndexOf(' ', idx + 1)) != -1)
            acceptableRangeChar = headUpper.Substring(idx + 1);

        if (idx == -1)
        {
            // Pathological case: no overlap, just append tail to head
            return new SqlString(headUpper + ' ' + tailUpper);
        }
        else
        {
            return new SqlString(idx == 0 ? tailUpper : headUpper.Substring(0, idx) + ' ' + tailUpper);
        }
    }
};

/// <summary>
/// Counts as NULL when either part is NULL; Read must consume the long and the double in the order
/// Write emits them.
/// </summary>
[Serializable]
[SqlUserDefinedType(Format.UserDefined, MaxByteSize = 8000)]
public struct IDValuePair : INullable, IBinarySerialize
{
    public SqlInt64 id;
    public SqlDouble value;

    public override string ToString()
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public bool IsNull
    {
        get
        {
            return id.IsNull || value.IsNull;
        }
    }

    public static IDValuePair Null
    {
        get
        {
            return new IDValuePair();
        }
    }

    public static IDValuePair Parse(SqlString s)
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public void Read(BinaryReader r)
    {
        id = r.ReadInt64();
        value = r.ReadDouble();
    }

    public void Write(BinaryWriter w)
    {
        w.Write((long)id);
        w.Write((double)value);
    }
};
