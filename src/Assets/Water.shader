Shader "Custom/Water"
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
        Tags { "Queue" = "Transparent" "RenderType" = "Transparent" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;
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
                //地形+水深まで持ち上げる
                float4 col = tex2Dlod(_MainTex, float4(v.texcoord.xy, 0, 0));
                v.vertex.y += col.r + col.g;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = v.texcoord.xy;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                //深いほど濃く、乾いていれば透明
                float water = tex2D(_MainTex, i.uv).g;
                //速いほど白く
                float speed = tex2D(_VelocityTex, i.uv).b;
                fixed4 col = fixed4(lerp(fixed3(0.1, 0.3, 0.8), fixed3(1, 1, 1), saturate(speed * 10)), saturate(water * 50));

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
