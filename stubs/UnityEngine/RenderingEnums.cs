// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
namespace UnityEngine.Rendering;

public enum CompareFunction { Disabled = 0, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
