"""Writes growth_model.onnx, a small stand-in for Betula's trained growth model.

Run by hand with Debian's python3-onnx (`python3 make_model.py`); CI does not run it. The model
has the trained one's inputs and outputs, and computes them as one linear layer:
  annual_growth_percent    = features @ WEIGHTS + BIAS                 float [N,1]
  carbon_gain_kg_tree_year = initial_carbon_kg * annual_growth_percent / 100
from features float [N,23] (the column order of MachineLearningModel.BuildBaseFeatures) and
initial_carbon_kg float [N,1]. N is dynamic.
"""
import onnx
from onnx import TensorProto, helper

WEIGHTS = [
    -0.9,                                                    # 0  log height
    0.4, -0.3, -0.5, 0.2, 0.6, -0.2, 0.3, 0.1, 0.0, 0.5, -0.1,  # 1-11 species columns
    -0.02,   # 12 noise (dB)
    -0.03,   # 13 tree density within 25 m
    -0.8,    # 14 monoculture rate
    1.5,     # 15 sky-view factor
    0.002,   # 16 solar radiation
    -0.06,   # 17 land-surface temperature
    -0.005,  # 18 night illumination
    0.3,     # 19 park context
    -0.25,   # 20 soil infill
    -0.4,    # 21 soil bedrock
    0.15,    # 22 soil moraine
]
BIAS = 7.0

graph = helper.make_graph(
    [
        helper.make_node("MatMul", ["features", "weights"], ["weighted"]),
        helper.make_node("Add", ["weighted", "bias"], ["annual_growth_percent"]),
        helper.make_node("Mul", ["initial_carbon_kg", "annual_growth_percent"], ["carbon_growth"]),
        helper.make_node("Mul", ["carbon_growth", "per_cent"], ["carbon_gain_kg_tree_year"]),
    ],
    "betula_growth_stand_in",
    [
        helper.make_tensor_value_info("features", TensorProto.FLOAT, ["N", 23]),
        helper.make_tensor_value_info("initial_carbon_kg", TensorProto.FLOAT, ["N", 1]),
    ],
    [
        helper.make_tensor_value_info("annual_growth_percent", TensorProto.FLOAT, ["N", 1]),
        helper.make_tensor_value_info("carbon_gain_kg_tree_year", TensorProto.FLOAT, ["N", 1]),
    ],
    [
        helper.make_tensor("weights", TensorProto.FLOAT, [23, 1], WEIGHTS),
        helper.make_tensor("bias", TensorProto.FLOAT, [1], [BIAS]),
        helper.make_tensor("per_cent", TensorProto.FLOAT, [1], [0.01]),
    ],
)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="betula-stand-in")
model.ir_version = 7
onnx.checker.check_model(model)
onnx.save(model, "growth_model.onnx")
