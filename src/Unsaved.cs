using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZenveNix;
public enum UnsavedChoice { Save, SaveAs, Skip, Cancel }
