/*
 * Provides a lazy DistinctBy for sequences. Elements are yielded in source order, and only the
 * first element seen for each key is kept.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Math;
using App = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;

namespace LanvoRo.ThisApp {
    public static class MoreEnumerable
    {
        /// <summary>
        /// Passes a null comparer, which makes the HashSet fall back to the default equality
        /// comparer for TKey.
        /// </summary>
        public static IEnumerable<TSource> CusDistinctBy<TSource, TKey>(
                               this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return source.CusDistinctBy(keySelector, null);
        }
        
        public static IEnumerable<TSource> CusDistinctBy<TSource, TKey>(
                          this IEnumerable<TSource> source, Func<TSource, TKey> keySelector,
                          IEqualityComparer<TKey> comparer)
        {
            // The arguments are checked here, outside the iterator, so a null source or selector
            // throws at call time instead of on first enumeration.
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));
            return CreateCusDistinctByIterator(source, keySelector, comparer);
        }
        static IEnumerable<TSource> CreateCusDistinctByIterator<TSource, TKey>(
                                    IEnumerable<TSource> source, Func<TSource, TKey> keySelector,
                                    IEqualityComparer<TKey> comparer)
        {
            // Add returns false for a key already present, which filters duplicates in one pass.
            // For keys a, b, a, the first two elements are yielded and the third is skipped. The
            // set is rebuilt on every new enumeration.
            var knownKeys = new HashSet<TKey>(comparer);
            foreach (var element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }
    }
}
