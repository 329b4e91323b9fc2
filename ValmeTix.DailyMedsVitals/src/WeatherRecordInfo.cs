/*
 * Reads, describes and merges the weather data stored inside slash-separated record strings, where
 * one "Weather:" part holds five comma-separated readings and separate "Key:value" parts hold the
 * provider and station metadata. Every lookup goes through Meta or Weather, and both ignore a part
 * that is missing or appears more than once. Details turns a record into display lines. Merge
 * fills empty readings in a saved record from a later fetch without overwriting readings it
 * already has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ValmeTix.DailyMedsVitals {
/// <summary>
/// Position in Keys matches position in Labels and in the "Weather:" values, so index 3 is always
/// the pressure change and index 4 the rain.
/// </summary>
static class WeatherRecordInfo{
public static readonly string[] Keys={"OutdoorTemp","Humidity","Pressure","PressureChange","Rain"};
public static readonly string[] Labels={"Outdoor temperature","Humidity","Mean-sea-level pressure","Pressure change (about 24 hours)","Rain (24 hours)"};
public static readonly string[] MetadataKeys={"WeatherProvider","WeatherStationId","WeatherStationName","WeatherStationDistanceKm","WeatherObservationTimes","WeatherPressureBasis"};
public const string NoaaProvider="NOAA-NWS-v1";
/// <summary>
/// Returns "" when the key is absent or duplicated; otherwise it decodes the text after "key:".
/// </summary>
public static string Meta(string raw,string key){var found=(raw??"").Split('/').Where(p=>p.StartsWith(key+":",StringComparison.Ordinal)).ToArray();return found.Length==1?Record.Decode(found[0].Substring(key.Length+1)):"";}
public static string Weather(string raw){var found=(raw??"").Split('/').Where(p=>p.StartsWith("Weather:",StringComparison.Ordinal)).ToArray();return found.Length==1?found[0]:"";}
/// <summary>
/// Always yields exactly five slots, so "Weather:72F,40%" gives {"72F","40%","","",""}, and
/// "Unavailable" counts as empty.
/// </summary>
public static string[] Values(string token){var values=(token??"").StartsWith("Weather:",StringComparison.Ordinal)?token.Substring(8).Split(','):new string[0];return Enumerable.Range(0,5).Select(i=>i<values.Length&&values[i]!="Unavailable"?values[i]:"").ToArray();}
public static bool IsNoaa(string raw){return Meta(raw,"WeatherProvider")==NoaaProvider;}
/// <summary>
/// Drops one trailing unit before the numeric check, so "30.01inHg" and "55%" both count as
/// numbers.
/// </summary>
public static bool HasNumber(string value){return Record.Numeric(Regex.Replace(value??"","(?:inHg|in|F|%)$",""))!=null;}
public static int Count(string token){return Values(token).Count(HasNumber);}
/// <summary>
/// A NOAA record counts as missing when any of the five slots lacks a number; other providers count
/// only on the whole-token "Unavailable".
/// </summary>
public static bool Missing(string raw){var token=Weather(raw);return token=="Weather:Unavailable"||(token!=""&&IsNoaa(raw)&&Count(token)<5);}
public static string Metadata(Dictionary<string,string> items){return string.Concat(MetadataKeys.Where(items.ContainsKey).Select(k=>"/"+k+":"+Record.Encode(items[k])));}
/// <summary>
/// Malformed or absent observation-time JSON yields an empty map instead of an exception.
/// </summary>
public static Dictionary<string,string> Times(string raw){try{var text=Meta(raw,"WeatherObservationTimes");return text==""?new Dictionary<string,string>():new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(text)??new Dictionary<string,string>();}catch{return new Dictionary<string,string>();}}
public static string Attribution(string raw){if(Weather(raw)=="")return "";if(!IsNoaa(raw))return Meta(raw,"WeatherProvider")!=""?"Weather source: "+Meta(raw,"WeatherProvider"):"Weather source: Open-Meteo (https://open-meteo.com/), CC BY 4.0 (https://creativecommons.org/licenses/by/4.0/); units converted/rounded for display.";return "Weather source: NOAA / National Weather Service (https://www.weather.gov/); nearby-station observations, units converted/rounded; no endorsement implied.";}
/// <summary>
/// Station distance is stored in km; 10 km shows as "6.2 mi" unless metric. Observation times are
/// sorted by key and shown in 12-hour UTC.
/// </summary>
public static string Details(string raw,bool metric=false){var lines=new List<string>();var a=Attribution(raw);if(a=="")return "";lines.Add(a);if(IsNoaa(raw)){string id=Meta(raw,"WeatherStationId"),name=Meta(raw,"WeatherStationName");if(id!="")lines.Add("Station: "+id+(name==""?"":" — "+name));double km;if(double.TryParse(Meta(raw,"WeatherStationDistanceKm"),NumberStyles.Float,CultureInfo.InvariantCulture,out km))lines.Add("Station distance: "+(metric?km:km*0.621371192).ToString("0.0",CultureInfo.InvariantCulture)+(metric?" km":" mi"));var v=Values(Weather(raw));for(int i=0;i<5;i++)if(!HasNumber(v[i]))lines.Add(Labels[i]+": Unavailable");foreach(var p in Times(raw).OrderBy(p=>p.Key,StringComparer.Ordinal)){DateTime d;if(DateTime.TryParse(p.Value,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out d))lines.Add(p.Key+" observation: "+d.ToString("yyyy-MM-dd hh:mm tt 'UTC'",CultureInfo.InvariantCulture));}if(Meta(raw,"WeatherPressureBasis")!="")lines.Add("Pressure basis: "+Meta(raw,"WeatherPressureBasis"));}else if(Weather(raw)=="Weather:Unavailable")lines.Add("Weather: unavailable at save time.");return string.Join(Environment.NewLine,lines);}
/// <summary>
/// Merges only when the record has a weather token and the fetch has a number. A full-token
/// "Unavailable" is replaced outright; otherwise pressure basis, NOAA provider and station id must
/// all match. Each empty slot takes the new value along with its observation times; e.g.
/// "Weather:72F,,30.01inHg,," keeps 72F and gains humidity.
/// </summary>
public static string Merge(string original,string weather,string weatherMetadata){var old=Weather(original);if(old==""||Count(weather)==0)return original;bool replace=old=="Weather:Unavailable";if(!replace&&Meta(original,"WeatherPressureBasis")!=Meta(weatherMetadata,"WeatherPressureBasis"))return original;if(!replace&&(!IsNoaa(original)||Meta(original,"WeatherStationId")!=Meta(weatherMetadata,"WeatherStationId")))return original;var a=Values(old);var b=Values(weather);var times=Times(original);var atimes=Times(weatherMetadata);bool changed=false;for(int i=0;i<5;i++)if((!HasNumber(a[i]))&&HasNumber(b[i])){a[i]=b[i];changed=true;foreach(var key in atimes.Keys.Where(k=>k==Keys[i]||(i==3&&k.StartsWith("PressureChange",StringComparison.Ordinal))||(i==4&&k.StartsWith("Rain",StringComparison.Ordinal))))times[key]=atimes[key];}
if(!changed)return original;
// Old metadata parts are removed here because the merged set is appended again at the end.
var parts=original.Split('/').Where(p=>!MetadataKeys.Any(k=>p.StartsWith(k+":",StringComparison.Ordinal))).ToList();for(int i=0;i<parts.Count;i++)if(parts[i].StartsWith("Weather:",StringComparison.Ordinal))parts[i]="Weather:"+string.Join(",",a);
// When replacing, metadata comes from the fetch; otherwise the original's metadata is kept, in
// both cases with the merged observation times.
var meta=MetadataKeys.ToDictionary(k=>k,k=>replace?Meta(weatherMetadata,k):Meta(original,k));meta["WeatherObservationTimes"]=new JavaScriptSerializer().Serialize(times);return string.Join("/",parts)+Metadata(meta);}
}}
