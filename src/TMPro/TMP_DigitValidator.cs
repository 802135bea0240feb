/*
 * Accepts only the characters 0 to 9. Each accepted digit is appended to the end of the text
 * regardless of the caret and advances the caret by one, and any other character is rejected by
 * returning '\0'.
 */
using System;
using UnityEngine;

namespace TMPro
{
    [Serializable]
    public class TMP_DigitValidator : TMP_InputValidator
    {
        public override char Validate(ref string text, ref int pos, char ch)
        {
            if (ch >= '0' && ch <= '9')
            {
                text += ch;
                pos += 1;
                return ch;
            }

            return '\0';
        }
    }
}
