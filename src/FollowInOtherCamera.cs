/*
 * Places this object, in edit mode as well as in play, where the followed object appears on
 * screen. The target's world position goes through the source camera to screen space, then back to
 * world space through the destination camera. Both cameras are looked up by name once, in Start.
 */
using UnityEngine;
//*Editor*Script*
//申明脚本类名和继承方式 带Camera
[ExecuteInEditMode]
public class FollowInOtherCamera : MonoBehaviour {

    //代表赋值
    public Transform followObject;
    public string fromCameraName;
    public string toCameraName;
    //私有不能在编辑器中赋值
    private Camera _fromCamera;
    private Camera _toCamera;
    //变量定义一个vector3点为世界坐标原点//初始化点位
    private Vector3 _otherObjectPos = Vector3.zero;
    // Use this for initialization
    //这个只会运行一次并在awake和update之间
    void Start () {
        _fromCamera = GameObject.Find(fromCameraName).GetComponent<Camera>();
        _toCamera = GameObject.Find(toCameraName).GetComponent<Camera>();
	}
	
	// Update is called once per frame
    //这个运行很多次以一定频率
    void Update () {
        if(followObject==null || _fromCamera ==null || _toCamera ==null)
        {
            return;
        }
        // Recomputes only when the target has moved since the last placement.
        if(_otherObjectPos != followObject.position)
        {
            //转化屏幕位置
            Vector3 screenPosition = _fromCamera.WorldToScreenPoint(followObject.position);
            //把屏幕位置转换到世界坐标位置给以前的世界坐标
            Vector3 worldPosition = _toCamera.ScreenToWorldPoint(screenPosition);
            transform.position = worldPosition;
            _otherObjectPos = followObject.position;
        }
        
	}
}
