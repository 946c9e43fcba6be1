/*
 * Holds one tracker's state: its mount node, name, color, last update time, trail meshes and
 * previous position.
 */
using System;
using System.Collections.Generic;
using Godot;

public class TrackerData
{
	
	// 挂载点
	public Node3D trackerNode;
	
	// 该追踪器的标识名
	public string trackerDisplayName;
	
	// 标识器显示颜色
	public Color trackerColor;	

	// 最近更新时间
	public DateTime latestUpdateTime;
	
	// 拖尾数据
	public Queue<Node3D> trailMeshes = new Queue<Node3D>();

	// 上一帧位置
	public Vector3 lastPos;
}
