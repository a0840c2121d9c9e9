/*
 * Builds a 41 by 41 hex world with mountains wherever q+r is a multiple of 3, then requires two
 * samplers, one built with false as its second argument, to give exactly equal heights and track
 * heights at 3000 seeded points, quitting with 0 on success and 1 on any mismatch or exception.
 */
using Godot;
using ValteBex.Rendering;
using ValteBex.World;
namespace ValteBex.Tests;
public partial class TerrainHeightSamplerSmoke:Node
{
 /// <summary>
 /// Every third sample pins X near a multiple of 4, for example i=0 gives -40 + (-3)(0.00001) =
 /// -40.00003.
 /// </summary>
 public override void _Ready(){ try{var w=new World.World();for(int q=-20;q<=20;q++)for(int r=-20;r<=20;r++){var c=new HexCoordinate(q,r);w.Hexes[c]=new Hex(c,(q+r)%3==0?TerrainType.Mountains:TerrainType.Plains,false);}var cached=new TerrainHeightSampler(w);var live=new TerrainHeightSampler(w,false);var rng=new System.Random(4567);for(int i=0;i<3000;i++){var p=new Vector3((float)rng.NextDouble()*80f-40f,0,(float)rng.NextDouble()*90f-45f);if(i%3==0)p.X=((i%20)-10)*4f+((i%7)-3)*0.00001f;if(cached.GetHeight(p)!=live.GetHeight(p)||cached.GetTrackHeight(p)!=live.GetTrackHeight(p))throw new System.InvalidOperationException($"Height changed at {p}");}GD.Print("TERRAIN_HEIGHT_SAMPLER_SMOKE: PASS (3000 exact comparisons, including negative coordinates and bucket boundaries)");GetTree().Quit(0);}catch(System.Exception e){GD.PushError(e.ToString());GetTree().Quit(1);} }
}
