/*
 * Checks that railway furniture props placed by TerrainDecorationRenderer keep clear of track
 * across 12 generation seeds. Each seed builds a 19 by 9 plains grid with three straight owned
 * rows of track. It then renders three stages: the bare rows, queued double-track spokes round
 * three junctions, and every edge turned into owned double track. After each render it reads the
 * renderer's private transform and mesh dictionaries by reflection and tests each prop's footprint
 * circle against each edge.
 */
using System;
using System.Collections;
using System.Reflection;
using Godot;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.World;

namespace ValteBex.Tests;

public partial class DecorationTrackClearanceSmoke: Node {
    public override void _Ready(){
        try{
            int drawn=0;
            Guid owner=Guid.NewGuid();
            var renderer=new TerrainDecorationRenderer();
            AddChild(renderer);
            for(int seed=0;seed<12;seed++){
                var world=new World.World{GenerationSeed=seed};
                // q runs from -9 to 9 and r from -4 to 4, giving 19 by 9 hexes.
                for(int q=-9;q<=9;q++) for(int r=-4;r<=4;r++) {
                    var hex=new HexCoordinate(q,r); world.Hexes[hex]=new Hex(hex,TerrainType.Plains,false);
                }
                // Rows r = -3, 0 and 3 each get 18 edges, linking q to q+1 for q from -9 to 8.
                foreach(int r in new[]{-3,0,3}) for(int q=-9;q<9;q++)
                    world.Edges.Add(new MapEdge(new HexCoordinate(q,r),new HexCoordinate(q+1,r)){OwnerCompanyId=owner});
                for(int stage=0;stage<3;stage++){
                    // Stage 1 adds an edge from each of three junctions on row 0 to all of its
                    // neighbours, queued and targeting double capacity.
                    if(stage==1) foreach(var junction in new[]{new HexCoordinate(-4,0),new HexCoordinate(0,0),new HexCoordinate(4,0)})
                        foreach(var neighbour in HexCoordinate.GetNeighbours(junction))
                            world.Edges.Add(new MapEdge(junction,neighbour){QueuedCompanyId=owner,TargetTrackCapacity=TrackCapacity.Double});
                    // Stage 2 turns every edge, queued or not, into owned double track with
                    // nothing queued.
                    if(stage==2) foreach(var edge in world.Edges){edge.OwnerCompanyId=owner;edge.QueuedCompanyId=null;edge.TrackCapacity=TrackCapacity.Double;}
                    renderer.Render(world);
                    const BindingFlags flags=BindingFlags.Instance|BindingFlags.NonPublic;
                    var transforms=(IDictionary)typeof(TerrainDecorationRenderer).GetField("_railwayFurnitureTransforms",flags)!.GetValue(renderer)!;
                    var meshes=(IDictionary)typeof(TerrainDecorationRenderer).GetField("_railwayFurnitureMeshes",flags)!.GetValue(renderer)!;
                    foreach(DictionaryEntry entry in transforms) foreach(Transform3D transform in (System.Collections.Generic.List<Transform3D>)entry.Value){
                        // Applying the transform to the mesh's local AABB gives the prop's bounds
                        // in world space.
                        Aabb bounds=transform*((Mesh)meshes[entry.Key]!).GetAabb();
                        Vector2 centre=HexGeometry.ToHorizontal(bounds.GetCenter());
                        // Half the horizontal diagonal of the bounds gives a circle that covers
                        // the box footprint; a 0.6 by 0.8 box gives radius 0.5.
                        float radius=new Vector2(bounds.Size.X,bounds.Size.Z).Length()*.5f;
                        foreach(MapEdge edge in world.Edges){
                            // Double track, built or queued, needs a 0.72 half-width clear of
                            // props; single track needs 0.44.
                            float occupied=(edge.HasDoubleTrack||(edge.IsQueued&&edge.TargetTrackCapacity==TrackCapacity.Double)) ? 0.72f : 0.44f;
                            float distance=HexGeometry.DistanceToSegment(centre,HexGeometry.ToHorizontal(HexGeometry.Centre(edge.A)),HexGeometry.ToHorizontal(HexGeometry.Centre(edge.B)));
                            // The 1e-5 slack lets a prop exactly touching the limit pass: single
                            // track with radius 0.5 at distance 0.94 is accepted.
                            if(distance+1e-5f<occupied+radius)
                                throw new InvalidOperationException($"{entry.Key} obstructs track: seed={seed}, stage={stage}, centre={centre}, distance={distance}, radius={radius}, transform={transform}");
                        }
                        drawn++;
                    }
                }
            }
            // drawn counts prop instances over all seeds and stages, so too few means clearance
            // left almost nothing to test.
            if(drawn<20) throw new InvalidOperationException("Clearance removed too many props to exercise placement");
            GD.Print($"DECORATION_TRACK_CLEARANCE_SMOKE: PASS ({drawn} full prop footprints; existing, queued junctions and completed double track; 12 seeds)");
            GetTree().Quit(0);
        }catch(Exception error){GD.PushError(error.ToString());GetTree().Quit(1);}
    }
}
