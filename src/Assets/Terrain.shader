Shader "Custom/Terrain"
{
    Properties
    {
        _MainTex ("Height (r), water (g)", 2D) = "black" {}
        _VelocityTex ("Velocity", 2D) = "black" {}
        _CursorX ("Cursor X", Float) = 0
        _CursorZ ("Cursor Z", Float) = 0
        _CursorRadius ("Cursor radius", Float) = 0.05
    }
    SubShader
    {
        Tags { "RenderType" = "Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            float4 _MainTex_TexelSize;
            sampler2D _VelocityTex;
            float _CursorX;
            float _CursorZ;
            float _CursorRadius;

            struct v2f
            {
                float4 pos : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            v2f vert(appdata_base v)
            {
                v2f o;
                //地形の高さだけ持ち上げる
                v.vertex.y += tex2Dlod(_MainTex, float4(v.texcoord.xy, 0, 0)).r;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = v.texcoord.xy;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                //隣のテクセルとの高さの差で傾きを出す (Planeは10x10)
                float2 d = _MainTex_TexelSize.xy;
                float hx = tex2D(_MainTex, i.uv + float2(d.x, 0)).r - tex2D(_MainTex, i.uv - float2(d.x, 0)).r;
                float hz = tex2D(_MainTex, i.uv + float2(0, d.y)).r - tex2D(_MainTex, i.uv - float2(0, d.y)).r;
                float3 n = normalize(float3(-hx, 20 * d.x, -hz));
                float shade = saturate(dot(n, normalize(float3(0.4, 1, 0.3))));
                fixed4 col = fixed4(fixed3(0.76, 0.64, 0.45) * (0.3 + 0.7 * shade), 1);

                //カーソルの輪
                if (abs(distance(i.uv, float2(_CursorX, _CursorZ)) - _CursorRadius) < 0.002)
                {
                    col = fixed4(1, 0, 0, 1);
                }
                return col;
            }
            ENDCG
        }
    }
}
