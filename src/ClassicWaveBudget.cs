/*
 * Spends a shard budget across waves, picking candidate indices whose costs come from per-wave
 * arrays. The unnumbered Cost maps an asset key, with any "_Chosen" suffix removed, to the Small,
 * Support or Frontline setting by name prefix. Allocate runs rounds in which several waves each
 * receive one pick, and Pick makes the choice inside a wave.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DivineWar; internal static class ClassicWaveBudget{internal const string ChosenSuffix="_Chosen";internal static int Cost(string assetKey,ChosenSettings settings){string name=assetKey.EndsWith(ChosenSuffix,StringComparison.Ordinal)?assetKey.Substring(0,assetKey.Length-ChosenSuffix.Length):assetKey;return name.StartsWith("Horde",StringComparison.Ordinal)||name.StartsWith("Attacker",StringComparison.Ordinal)?settings.Small:name.StartsWith("Cleric",StringComparison.Ordinal)||name.StartsWith("Enchanter",StringComparison.Ordinal)||name.StartsWith("Mage",StringComparison.Ordinal)||name.StartsWith("Boss_Level6_Feed",StringComparison.Ordinal)?settings.Support:settings.Frontline;}
/// <summary>
/// Weight feeds Pick; a MaxPerWave above zero limits picks sharing CapGroup within one wave.
/// </summary>
internal readonly struct CandidateRule{internal readonly int Weight,CapGroup,MaxPerWave;internal CandidateRule(int weight,int capGroup,int maxPerWave){Weight=weight;CapGroup=capGroup;MaxPerWave=maxPerWave;}}
/// <summary>
/// Each round scores waves with an exponential draw divided by wave+1 and visits the smallest score
/// first, so with three waves the last leads half the time. For every visited wave the cheapest
/// costs of take-1 later waves are reserved: with a budget of 10 and minimum costs 3, 4 and 6, take
/// is 2, and a leading wave with cost 3 may spend up to 6. Reaching a cap removes that group's
/// remaining indices. Rounds end when the budget is spent, no wave is affordable, or rounds runs
/// out.
/// </summary>
internal static List<(int Wave,int Index)> Allocate(IReadOnlyList<int[]> costs,int shards,long covenantCredit,int seed,int rounds=int.MaxValue,bool preferLaterWaves=true,IReadOnlyList<CandidateRule[]> rules=null){var budget=Math.Max(0,shards)+covenantCredit;var selected=new List<(int Wave,int Index)>();var remaining=costs.Select(row=>Enumerable.Range(0,row.Length).ToList()).ToArray();var capCounts=new Dictionary<(int Wave,int Group),int>();var random=new Random(seed);while(budget>0&&rounds-->0){var candidates=Enumerable.Range(0,remaining.Length).Where(wave=>remaining[wave].Count>0).Select(wave=>(wave,cost:remaining[wave].Min(i=>costs[wave][i]))).Where(item=>item.cost<=budget).Select(item=>(item.wave,item.cost,score:-Math.Log(1-random.NextDouble())/(preferLaterWaves?item.wave+1:1))).OrderBy(item=>item.score).ToArray();int take=AffordableWaves(candidates.Select(item=>item.cost),budget);if(take==0)break;for(int s=0;s<candidates.Length&&take>0;s++){int wave=candidates[s].wave;var cheapest=candidates.Skip(s+1).Select(item=>item.cost).OrderBy(cost=>cost).Take(take-1).ToArray();if(cheapest.Length!=take-1)continue;long allowance=budget-cheapest.Sum(cost=>(long)cost);var options=remaining[wave].Where(i=>costs[wave][i]<=allowance).ToArray();if(options.Length==0)continue;var waveRules=rules?[wave];int index=Pick(options,waveRules,random);remaining[wave].Remove(index);if(waveRules?[index] is{MaxPerWave:>0} rule){capCounts.TryGetValue((wave,rule.CapGroup),out var used);capCounts[(wave,rule.CapGroup)]=++used;if(used>=rule.MaxPerWave)remaining[wave].RemoveAll(i=>waveRules[i].CapGroup==rule.CapGroup);}selected.Add((wave,index));budget-=costs[wave][index];take--;}}return selected;}
/// <summary>
/// Weights 1 and 3 give a total of 4; a draw of 0 picks the first index, and a draw from 1 to 3
/// picks the second. Totals above int.MaxValue fall back to a double draw.
/// </summary>
static int Pick(int[]affordable,CandidateRule[]rules,Random random){if(rules==null||affordable.All(index=>rules[index].Weight==1))return affordable[random.Next(affordable.Length)];long total=affordable.Sum(index=>(long)rules[index].Weight);double choice=total<=int.MaxValue?random.Next((int)total):random.NextDouble()*total;foreach(var index in affordable){choice-=rules[index].Weight;if(choice<0)return index;}return affordable[^1];}
/// <summary>
/// Counts how many minimum costs fit together, spending the smallest first.
/// </summary>
static int AffordableWaves(IEnumerable<int>minimumCosts,long budget){int waves=0;foreach(var cost in minimumCosts.OrderBy(value=>value)){if(cost>budget)break;budget-=cost;waves++;}return waves;}}
