using System;
using System.Reflection;
using ideal.Formlar;
using System.Windows.Forms;
using ideal.AutoHatHesapla;
using Microsoft.CSharp.RuntimeBinder;
using Convert = System.Convert;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using static ideal.Formlar.Pivot1453.KanalCalculator;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
    }
}
