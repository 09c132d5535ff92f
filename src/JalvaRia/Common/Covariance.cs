using System.Collections.Generic;

namespace JalvaRia.Common
{
    public static class Covariance
    {
        /// <summary>
        /// Returns the list typed as a list of one of its element type's bases or interfaces.
        /// </summary>
        public static List<TOut> ConvertList<TIn, TOut>(List<TIn> list) where TIn : TOut
        {
            return list == null ? null : list.ConvertAll(item => (TOut)item);
        }
    }
}
