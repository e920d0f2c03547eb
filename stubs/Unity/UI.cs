/*
 * Stand-in for Unity's UI and post-processing surface (UnityEngine Canvas and CanvasGroup,
 * UnityEngine.UI, UnityEngine.Rendering.PostProcessing): canvases whose rect follows the screen as
 * CanvasScaler scales it, group alpha, images, and volumes with weighted profiles. Nothing is
 * drawn; what a renderer would show is kept in these fields.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        /// <summary>
        /// The canvas size in its own units: the screen, or with ScaleWithScreenSize the reference
        /// resolution blended between width and height by matchWidthOrHeight.
        /// </summary>
        internal Vector2 Size
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                if (scaler == null || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return new Vector2(Screen.width, Screen.height);
                float logW = (float)Math.Log(Screen.width / scaler.referenceResolution.x, 2), logH = (float)Math.Log(Screen.height / scaler.referenceResolution.y, 2);
                float scale = Mathf.Pow(2f, Mathf.Lerp(logW, logH, scaler.matchWidthOrHeight));
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class BoolParameter : ParameterOverride<bool> { }
    public class FloatParameter : ParameterOverride<float> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter();
    }

    public class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter saturation = new FloatParameter(), contrast = new FloatParameter(), postExposure = new FloatParameter();
    }

    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var s = CreateInstance<T>();
            settings.Add(s);
            return s;
        }
    }

    public class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public PostProcessProfile sharedProfile;
    }
}
