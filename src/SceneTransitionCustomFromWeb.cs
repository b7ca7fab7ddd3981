/*
 * Tip that loads an image from the web server onto a renderer, kept hidden until a texture
 * arrives. The callback returns false on an error or a missing texture, and true once the texture
 * is applied.
 */
using UnityEngine;

public class SceneTransitionCustomFromWeb : SceneTransitionTipsBase {
	
	public Renderer WebTextureRenderer;
	
	public override void Initialise () {
		WebTextureRenderer.enabled = false;
		
		string imgUrl = GameGlobals.WebServerAddrHttp + "/screenTransitionTip.php?";
		WWWUtility.RepeatIfUnsucessfulJob(imgUrl, (WWW www) => {
			if(www.error != null) {
				Debug.LogError("WWW call to ["+ www.url +"] resulted in error ["+ www.error +"]!");
				return false;
			}
			else {
				// An error-free response with no texture is still treated as a failure.
				if(!www.texture) {
					Debug.LogError("Missing image");
					return false;
				}
				
				WebTextureRenderer.material.mainTexture = www.texture;
				
				WebTextureRenderer.enabled = true;
				
				return true;
			}
		});
	}
}
