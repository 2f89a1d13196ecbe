/*
 * Builds and caches a sprite cropped from a game texture found by name among all loaded Texture2D
 * objects. Readback copies the texture into a readable one through a temporary render texture;
 * GetSprite crops a band, clears nearly transparent pixels and wraps the result. Returns null
 * while that texture isn't loaded, and searches again on the next call.
 */
using HarmonyLib;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;
using MapObjects.MapNodeData;
using BepInEx;
using System.IO;
namespace DivineWar; internal static class DivineMapPlate{static Sprite sprite;
internal static Sprite GetSprite(){if(sprite)return sprite;
Texture2D source=null;foreach(var candidate in Resources.FindObjectsOfTypeAll<Texture2D>())if(candidate.name=="SoulSaviorMap_Limbo_Overlay"){source=candidate;break;}
if(!source)return null;
// The readback copy is only a source and is destroyed in the finally block, whether cropping
// succeeds or throws.
var readback=Readback(source);try
{int width=Mathf.RoundToInt(source.width*0.22983871f),height=Mathf.RoundToInt(source.height*0.33913934f),plateHeight=Mathf.RoundToInt(source.height*0.114754096f);
// Pixel rows count from the bottom, so this takes the plateHeight rows lying just under the top
// height rows.
var pixels=readback.GetPixels(0,source.height-height-plateHeight,width,plateHeight);for(int i=0;i<pixels.Length;i++)if(pixels[i].a<=16f/255f)pixels[i]=Color.clear;
// Apply with makeNoLongerReadable true uploads the pixels and drops the CPU-side copy.
var plate=new Texture2D(width,plateHeight,TextureFormat.RGBA32,false){name="Divine native map plate",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};plate.SetPixels(pixels);plate.Apply(false,true);
sprite=Sprite.Create(plate,new Rect(0,0,width,plateHeight),new Vector2(.5f,.5f),100);sprite.name="Divine native map plate";Plugin.Log("Reused native map plate: "+source.name);return sprite;
}finally{Object.Destroy(readback);}}
/// <summary>
/// The previous active render texture is always restored and the temporary released; on failure the
/// partial result is destroyed before rethrowing.
/// </summary>
internal static Texture2D Readback(Texture source){var previous=RenderTexture.active;var temporary=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);Texture2D result=null;
try{Graphics.Blit(source,temporary);RenderTexture.active=temporary;result=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);result.ReadPixels(new Rect(0,0,source.width,source.height),0,0);return result;}
catch{if(result)Object.Destroy(result);throw;}
finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temporary);}}}
