/*
 * Compares two arrays element by element with CompareTo, returning true only when the lengths
 * match and every pair compares equal.
 */
using System;

namespace ZALRIVO.CS.SBUtils
{
  public class ArrayUtils
  {
    public static bool CompareArrays<T>(T[] iArr1, T[] iArr2) where T: IComparable
    {
      if ( iArr1.Length != iArr2.Length )
      {
        return false;
      }

      for ( int i = 0; i < iArr1.Length; i++ )
      {
        if ( iArr1[i].CompareTo( iArr2[i] ) != 0 )
        {
          return false;
        }
      }
      
      return true;
    }
  }
}
