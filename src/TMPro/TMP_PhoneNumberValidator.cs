/*
 * Formats digits into the form "(555) 123-4567" while they are typed. Only digits are accepted.
 * The current text length picks which case appends the new digit, together with any bracket, space
 * or dash, and the caret position is updated to match. Every call also writes a log line.
 */
using System;
using UnityEngine;

namespace TMPro
{
    [Serializable]
    public class TMP_PhoneNumberValidator : TMP_InputValidator
    {
        public override char Validate(ref string text, ref int pos, char ch)
        {
            Debug.Log("Trying to validate...");

            if (ch < '0' || ch > '9')
                return '\0';

            // The branch is chosen by the current text length rather than by pos, so each digit is
            // added at the end of the text.
            int length = text.Length;

            // The loop runs i from 0 to length. Only the case where i equals length changes the
            // text, but every case also sets pos, so pos ends at the value for the last case
            // reached. For example, with length 3, case 3 turns "(555" into "(555) " and pos ends
            // at 6.
            for (int i = 0; i < length + 1; i++)
            {
                switch (i)
                {
                    case 0:
                        // Starting from empty, the digit 5 gives "(5". The following lengths are
                        // 2, 3, 6, 7, 8, 10, 11, 12 and 13, ending at "(555) 123-4567" with length
                        // 14.
                        if (i == length)
                            text = "(" + ch;
                        pos = 2;
                        break;
                    case 1:
                        if (i == length)
                            text += ch;
                        pos = 2;
                        break;
                    case 2:
                        if (i == length)
                            text += ch;
                        pos = 3;
                        break;
                    case 3:
                        if (i == length)
                            text = text + ch + ") ";
                        pos = 6;
                        break;
                    // Cases 1, 4, 5 and 9 cover lengths that typing into an empty field never
                    // produces, such as text that already ends right after "(555".
                    case 4:
                        if (i == length)
                            text = text + ") " + ch;
                        pos = 7;
                        break;
                    case 5:
                        if (i == length)
                            text = text + " " + ch;
                        pos = 7;
                        break;
                    case 6:
                        if (i == length)
                            text += ch;
                        pos = 7;
                        break;
                    case 7:
                        if (i == length)
                            text += ch;
                        pos = 8;
                        break;
                    case 8:
                        if (i == length)
                            text = text + ch + "-";
                        pos = 10;
                        break;
                    case 9:
                        if (i == length)
                            text = text + "-" + ch;
                        pos = 11;
                        break;
                    case 10:
                        if (i == length)
                            text += ch;
                        pos = 11;
                        break;
                    case 11:
                        if (i == length)
                            text += ch;
                        pos = 12;
                        break;
                    case 12:
                        if (i == length)
                            text += ch;
                        pos = 13;
                        break;
                    // At length 14 or more no case matches i, so the text stays unchanged and pos
                    // remains 14, yet the digit is still returned below as accepted.
                    case 13:
                        if (i == length)
                            text += ch;
                        pos = 14;
                        break;
                }
            }

            return ch;
        }
    }
}
