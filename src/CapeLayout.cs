/*
 * Maps each cape vertex to a u,v position on an artwork tile, keeping the centre seam at u 0.5 and
 * stretching each side row out to the cloth edge at that height. The seam is found from vertices
 * with near-zero x, and cloth is every vertex whose u does not exceed the seam's u; the boundary
 * edges of the cloth give the half-width at each height. ArtU and ArtV then turn those tile
 * coordinates into artwork coordinates.
 */
using System;
using System.Linq;

namespace ClanholdDecor
{
    internal static class CapeLayout {
        /// <summary>
        /// Half 0.47 is the largest u offset from 0.5, so tile u spans 0.03 to 0.97; tile v is V0
        /// plus v scaled by SV, so v 1 becomes 0.99.
        /// </summary>
        internal const float V0=.05f,SV=.94f,Half=.47f,ArtHeight=.66f,ArtCentre=.5f,Plain=.045f;
        // x,u,v are per-vertex values; triangles are flattened zero-based triangles; leftX must
        // not be inside eps. Returns a tile u,v pair per vertex.
        internal static float[] Centre(float[] x,float[] u,float[] v,int[] triangles,float leftX,float eps){
            int count=x.Length;
            if(u.Length!=count||v.Length!=count||triangles.Length%3!=0)throw new Exception("Unexpected cape mesh layout");
            if(Math.Abs(leftX)<=eps)throw new Exception("Cape sides cannot be told apart");
            // Seam vertices are sorted by v so SpineU can interpolate between neighbours; at least
            // four are required.
            var spine=Enumerable.Range(0,count).Where(i=>Math.Abs(x[i])<=eps).OrderBy(i=>v[i]).ToArray();
            if(spine.Length<4)throw new Exception("Cape has no centre seam");
            float limit=spine.Max(i=>u[i])+.01f;
            // Vertices with u past the seam limit, plus 0.01 of slack, are not cloth and later get
            // the fixed tile position 0.5, 0.0225.
            var cloth=u.Select(value=>value<=limit).ToArray();
            float SpineU(float at){
                if(at<=v[spine[0]])return u[spine[0]];
                for(int k=1;k<spine.Length;k++){
                    int previous=spine[k-1],next=spine[k];
                    // Between seam vertices at equal v the later vertex's u is used, avoiding a
                    // division by zero.
                    if(at<=v[next])return v[next]>v[previous]?u[previous]+(u[next]-u[previous])*(at-v[previous])/(v[next]-v[previous]):u[next];
                }
                return u[spine[spine.Length-1]];
            }
            var distance=new float[count];
            // Distance is how far a cloth vertex lies below the seam's u at its own height, never
            // negative.
            for(int i=0;i<count;i++)distance[i]=cloth[i]?Math.Max(0,SpineU(v[i])-u[i]):0;

            // Cloth boundaries are edges that belong to one triangle.
            var counts=new System.Collections.Generic.Dictionary<long,int>();
            for(int i=0;i<triangles.Length;i+=3){
                for(int e=0;e<3;e++){
                    int a=triangles[i+e],b=triangles[i+(e+1)%3];
                    if(!cloth[a]||!cloth[b])continue;
                    // The smaller index goes in the high 32 bits so an edge gets one key whichever
                    // way round a triangle lists it.
                    long key=((long)Math.Min(a,b)<<32)|(uint)Math.Max(a,b);
                    counts[key]=counts.TryGetValue(key,out int n)?n+1:1;
                }
            }
            var rim=counts.Where(e=>e.Value==1).Select(e=>new[]{(int)(e.Key>>32),(int)(e.Key&0xffffffff)}).ToArray();
            if(rim.Length==0)throw new Exception("Cape has no cloth edge");
            int top=rim.SelectMany(e=>e).OrderByDescending(i=>v[i]).First();
            float hem=Enumerable.Range(0,count).Where(i=>cloth[i]).Min(i=>v[i]);
            // The bottom reference is the widest vertex within 0.03 of the lowest cloth v, so
            // Distance is clamped to heights the rim actually spans.
            int bottom=Enumerable.Range(0,count).Where(i=>cloth[i]&&v[i]<hem+.03f).OrderByDescending(i=>distance[i]).First();
            float low=v[bottom],high=v[top];
            float Distance(float at){
                at=Math.Min(high,Math.Max(low,at));
                float best=0;
                foreach(var e in rim){
                    float v0=v[e[0]],v1=v[e[1]],d0=distance[e[0]],d1=distance[e[1]];
                    if(at<Math.Min(v0,v1)||at>Math.Max(v0,v1))continue;
                    // A horizontal rim edge gives its larger end distance; otherwise the distance
                    // is interpolated, and the widest rim edge crossing that height wins.
                    best=Math.Max(best,v0==v1?Math.Max(d0,d1):d0+(d1-d0)*(at-v0)/(v1-v0));
                }
                return best;
            }
            var output=new float[count*2];
            for(int i=0;i<count;i++)if(!cloth[i]){output[i*2]=.5f;output[i*2+1]=.0225f;}
            else{
                float half=Distance(v[i]);
                // Sign is +1 on the same side as leftX, -1 on the other and 0 on the seam; for
                // example distance 0.1 with half-width 0.2 and sign +1 gives u 0.5 - 0.5 * 0.47 =
                // 0.265.
                int sign=Math.Abs(x[i])<=eps?0:Math.Sign(x[i])*Math.Sign(leftX);
                output[i*2]=ArtCentre-sign*(half>0?Math.Min(1,distance[i]/half):0)*Half;
                output[i*2+1]=V0+v[i]*SV;
                if(output[i*2+1]<Plain||output[i*2+1]>1)throw new Exception("Cape layout exceeds the style tile");
            }
            return output;
        }
        internal static float ArtV(float tileV){
            if(tileV<Plain)return-1;
            // The fold makes a triangle wave with period 2, so the art mirrors instead of
            // repeating; tileV 0.83 gives raw 1 and art v 1, while tileV 0.05 gives raw about
            // -0.18, which folds to about 0.18.
            float raw=(tileV-.17f)/ArtHeight,fold=raw-2*(float)Math.Floor(raw/2);
            return fold>1?2-fold:fold;
        }
        /// <summary>
        /// This undoes the u spread of Centre, mapping 0.03 to 0 and 0.97 to 1, clamped to 0..1.
        /// </summary>
        internal static float ArtU(float tileU){return Math.Min(1,Math.Max(0,(tileU-.03f)/SV));}
    }
}
