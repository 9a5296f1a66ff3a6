/*
 * Declares a disposable composition contract over a MEF part catalog, where types are registered
 * with zero to three name-value tuples and later resolved by contract name.
 */
using System;
using System.ComponentModel.Composition.Primitives;

namespace Dravonor.Synapse.Helper.Interfaces
{
    public interface IComposition : IDisposable
    {
        ComposablePartCatalog Catalog { get; }
        string Implementation { get; set; }

        T GetInstance<T>(string contractName);
        void Register<T>();
        void Register<T, TT>(Tuple<string, TT> param);
        void Register<T, TT, TTT>(Tuple<string, TT> param1, Tuple<string, TTT> param2);
        void Register<T, TT, TTT, TTTT>(Tuple<string, TT> param1, Tuple<string, TTT> param2, Tuple<string, TTTT> param3);
    }
}
