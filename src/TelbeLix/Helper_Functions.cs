using System;

namespace TelbeLix
{
    class Helper_Functions
    {
        public static string[] CommandNames = new [] {"grab", "heartbeat", "release", "serverinfo", "getfile", "listclients", "setcount", "marco" };

        /// <summary>
        /// resize an array and provide the value to replace empties
        /// </summary>
        /// <param name="array"></param>
        /// <param name="new_size"></param>
        /// <param name="fill_value">the value to replace all empty entries</param>
        internal static void ResizeArrayWithValue( ref string[] array, int new_size, string fill_value )
        {
            int old_upper_bound;

            // initialise an empty array if null
            if ( array == null ) array = new string[0];

            if ( new_size > array.Length )
            {
                // get the old upper bound so we know what to replace
                old_upper_bound = array.GetUpperBound( 0 );


                // resize the array to increase the number of entries
                Array.Resize( ref array, new_size );

                for ( int index = old_upper_bound+1; index <= array.GetUpperBound( 0 ); index++ )
                    array[index] = fill_value;
            }
        }


        /// <summary>
        /// Replace " with "" and deliminate with quotes
        /// </summary>
        /// <param name="a_string"></param>
        /// <returns></returns>
        internal static string QuoteString( string a_string )
        {
            return String.Format( "\"{0}\"", a_string.Replace( "\"", "\"\"" ) );
        }


        /// <summary>
        /// Split text at the delimiter; with respect_quotes a delimiter inside double quotes does not split,
        /// the enclosing quotes are dropped and "" becomes ". max_parts of -1 gives no limit.
        /// </summary>
        internal static string[] SplitExtended( string text, char delimiter, bool respect_quotes, int max_parts, bool remove_empty )
        {
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            System.Text.StringBuilder part = new System.Text.StringBuilder();
            bool in_quotes = false;

            for ( int index = 0; index < text.Length; index++ )
            {
                if ( respect_quotes && text[ index ] == '"' )
                {
                    if ( in_quotes && index + 1 < text.Length && text[ index + 1 ] == '"' )
                        part.Append( text[ ++index ] );
                    else
                        in_quotes = !in_quotes;
                }
                else if ( text[ index ] == delimiter && !in_quotes && ( max_parts < 0 || parts.Count < max_parts - 1 ) )
                {
                    parts.Add( part.ToString() );
                    part.Clear();
                }
                else
                    part.Append( text[ index ] );
            }
            parts.Add( part.ToString() );

            if ( remove_empty )
                parts.RemoveAll( entry => entry.Length == 0 );

            return parts.ToArray();
        }


        /// <summary>
        /// returns false if parse fails
        /// </summary>
        /// <param name="value_to_test"></param>
        /// <returns></returns>
        internal static bool isInt32( string value_to_test )
        {
            int int_value;
            return Int32.TryParse( value_to_test, out int_value );
        }

        /// <summary>
        /// returns replace_errors_with if parse fails
        /// </summary>
        /// <param name="text_number"></param>
        /// <param name="replace_errors_with"></param>
        /// <returns></returns>
        internal static Int32 ForceToInt32( string text_number, Int32 replace_errors_with )
        {
            if ( isInt32( text_number ) )
                return Int32.Parse( text_number );

            return replace_errors_with;
        }
    }
}
